/*
 * Tests the workflow engine, whose workflows are XML definitions of objects and ordered steps.
 * WorkflowManager keeps definitions by id and starts instances that are then known by a Guid. It
 * runs each instance step by step until an external action pauses it or the steps end, and a later
 * ExecuteWorkFlow resumes after the pause. Rules are workflows with a ReturnValue that ExecuteRule
 * evaluates. Terminated or idle instances are dropped by a sweep once the cleardown period has
 * passed; the nested Manager preloads Booking and NightsRule and can make that sweep due.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garlezo.Core.Utility;
using Garlezo.Core.Workflow;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// This is the guest object that the definitions create by class name from this assembly. The
    /// string constructor is used when a WorkflowObject carries a literal value, as the Named
    /// workflow shows.
    /// </summary>
    public class WorkflowGuest
    {
        public WorkflowGuest()
        {
        }

        public WorkflowGuest(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Name starts as an empty string, which is what the guest reads after ResetWorkflow or
        /// when the step that sets it is skipped.
        /// </summary>
        public string Name { get; set; } = "";
        public string Note { get; set; }
        public int Nights { get; set; }
        public string UIHint { get; set; } = "";
    }

    public class WorkflowTests
    {
        /// <summary>
        /// Steps run in document order: make the copy string and the guest, set Name to Ann, copy
        /// the guest's Name into copy, pause at the external page step, take Nights from
        /// NightsRule, and end. The three extender values differ in the mode they apply to: TEST,
        /// BOTH or LIVE.
        /// </summary>
        private const string Booking =
            "<KxWorkflow id='Booking'>" +
            "<WorkflowObject id='copy' assembly='base' class='string' />" +
            "<WorkflowObject id='guest' assembly='Enterprise.Tests.dll' class='Enterprise.Tests.WorkflowGuest' />" +
            "<SetProperty id='name' objectid='guest' property='Name'><ValueSource type='literal' value='Ann' /></SetProperty>" +
            "<SetProperty id='copyname' objectid='copy'><ValueSource type='object' objectid='guest' property='Name' /></SetProperty>" +
            "<ExternalAction id='page' objectid='guest' actionid='GuestPage' title='Guest' progress='50' log='true'><Values>" +
            "<extenderValue property='Title' applicability='TEST' type='string' value='Test title' />" +
            "<extenderValue property='Title' applicability='BOTH' type='string' value='Title' />" +
            "<extenderValue property='Footer' applicability='LIVE' type='string' value='Live footer' />" +
            "</Values></ExternalAction>" +
            "<SetProperty id='nights' objectid='guest' property='Nights'><ValueSource type='rule' rule='NightsRule' /></SetProperty>" +
            "<NullAction id='end' />" +
            "</KxWorkflow>";

        /// <summary>
        /// The literal 4 comes back as the string "4", which the nights step stores in the int
        /// Nights property.
        /// </summary>
        private const string NightsRule =
            "<KxWorkflow id='NightsRule'><ReturnValue><ValueSource type='literal' value='4' /></ReturnValue></KxWorkflow>";

        private class Manager : WorkflowManager
        {
            public Manager()
            {
                AddWorkflow(Booking);
                AddWorkflow(NightsRule);
            }

            /// <summary>
            /// Sets the last sweep one minute further back than CleardownPeriod minutes, so the
            /// next sweep is due. With a period of 30, it would be set 31 minutes ago.
            /// </summary>
            public void PassCleardownPeriod()
            {
                LastCleardown = DateTime.Now.AddMinutes(-CleardownPeriod - 1);
            }
        }

        /// <summary>
        /// The guest is read through its workflow object, so this sees the same instance that the
        /// steps change.
        /// </summary>
        private static WorkflowGuest Guest(Workflow workflow)
        {
            return (WorkflowGuest)workflow.GetObjectByID("guest").InternalObject;
        }

        [Fact]
        public void DefinitionsLoadFromTextAndFileAndBadXmlGivesNull()
        {
            var manager = new WorkflowManager();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, NightsRule);

            // Added definitions are keyed by an upper-cased id, while GetWorkflowId below returns
            // the id as written.
            Assert.Equal("BOOKING", manager.AddWorkflow(Booking));
            Assert.Equal("NIGHTSRULE", manager.LoadWorkflowFile(file));
            // The two failures differ: malformed XML gives null from AddWorkflow, while a missing
            // file gives an empty string from LoadWorkflowFile.
            Assert.Null(manager.AddWorkflow("<KxWorkflow id='Broken'>"));
            Assert.Equal("", manager.LoadWorkflowFile(file + ".missing"));
            Assert.True(manager.WorkflowSchemaLoaded("booking"));
            Assert.False(manager.WorkflowSchemaLoaded("Broken"));
            Assert.Equal("Booking", manager.GetWorkflowId(Booking));
            Assert.Equal("", manager.GetWorkflowId("not xml"));
        }

        [Fact]
        public void AnInstanceRunsItsStepsPausesAtTheExternalStepAndCompletes()
        {
            var manager = new Manager();
            var completed = 0;
            WorkflowExternalAction paused = null;
            // The first handler counts completions, and the second receives the external action at
            // which the instance pauses.
            var id = manager.StartWorkflow("Booking", (s, e) => completed++, (wf, action) => paused = action);

            // An unknown definition id gives Guid.Empty rather than an instance.
            Assert.Equal(Guid.Empty, manager.StartWorkflow("Unknown", null, null));
            var workflow = manager.GetActiveWorkflowByIdentifier(id);
            Assert.Equal(id, workflow.Identifier);

            // The first run stops at the page step and returns false. The name and copy steps have
            // already run, and completion has not been raised.
            Assert.False(manager.ExecuteWorkFlow(id));
            Assert.Equal("page", paused.ItemID);
            Assert.Equal(Workflow.WorkflowState.wfsPaused, workflow.CurrentState);
            Assert.Equal("Ann", Guest(workflow).Name);
            Assert.Equal("Ann", workflow.GetObjectByID("copy").InternalObject);
            Assert.Equal(0, completed);

            // The second run resumes after the page step, takes Nights from the rule, returns true
            // and raises completion once.
            Assert.True(manager.ExecuteWorkFlow(id));
            Assert.Equal(4, Guest(workflow).Nights);
            Assert.Equal(Workflow.WorkflowState.wfsComplete, workflow.CurrentState);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void ExecuteFromAnOverrideStartSkipsTheStepsBeforeIt()
        {
            var manager = new Manager();
            var id = manager.StartWorkflow("Booking", null, null);

            // Starting at the nights step skips the name, copy and page steps, so the run does not
            // pause and Name keeps its empty default.
            Assert.True(manager.ExecuteWorkFlow(id, "nights"));
            var guest = Guest(manager.GetActiveWorkflowByIdentifier(id));
            Assert.Equal(4, guest.Nights);
            Assert.Equal("", guest.Name);
            // A start step id that is not in the definition makes the run return false.
            Assert.False(manager.ExecuteWorkFlow(id, "nosuchstep"));
        }

        [Fact]
        public void ExternalValuesComeFromValuesConfigAndExtenderAndApplyByMode()
        {
            // The config attribute carries the base64 form of a configuration document whose
            // properties become value sources.
            var config = KxBase64.Base64Encode("<configuration><property><name>Colour</name><value>Red</value></property></configuration>");
            var manager = new Manager();
            manager.AddWorkflow("<KxWorkflow id='Configured'><WorkflowObject id='guest' assembly='Enterprise.Tests.dll' class='Enterprise.Tests.WorkflowGuest' />" +
                "<ExternalAction id='page' objectid='guest' actionid='GuestPage' title='Guest' config='" + config + "' /></KxWorkflow>");
            WorkflowExternalAction booking = null, configured = null;
            // Each run stops at its external action, and the pause handler hands that action to
            // the test.
            manager.ExecuteWorkFlow(manager.StartWorkflow("Booking", null, (wf, a) => booking = a));
            manager.ExecuteWorkFlow(manager.StartWorkflow("Configured", null, (wf, a) => configured = a));

            // Names match without regard to case, so the Colour property is found as colour;
            // Config itself is expected to read empty afterwards.
            Assert.Equal("Red", configured.GetValueSource("colour", "live").Value);
            Assert.Equal("", configured.Config);
            // Properties of the guest also answer: Nights gives "0" from the int default and Note
            // gives an empty string for null, while UIHint is expected to give no value source.
            Assert.Equal("0", configured.GetValueSource("Nights", "TEST").Value);
            Assert.Null(configured.GetValueSource("UIHint", "TEST"));
            Assert.Equal("", configured.GetValueSource("Note", "LIVE").Value);

            // Asked for TEST, the TEST-specific Title is chosen over the BOTH one. Asked for LIVE,
            // the BOTH value answers, and the LIVE-only Footer gives nothing for TEST.
            var title = booking.GetValueSource("Title", "TEST");
            var bothTitle = booking.GetValueSource("Title", "LIVE");
            Assert.Equal("Test title", title.Value);
            Assert.Equal("Title", bothTitle.Value);
            Assert.Null(booking.GetValueSource("Footer", "TEST"));

            // IsApplicable follows the parent's TestMode. In test mode only the TEST value
            // applies, not the BOTH or LIVE ones; in live mode the BOTH value applies and the TEST
            // one does not.
            booking.ParentWorkflow.TestMode = true;
            Assert.True(booking.IsApplicable(title));
            Assert.False(booking.IsApplicable(bothTitle));
            Assert.False(booking.IsApplicable(booking.GetValueSource("Footer", "LIVE")));
            booking.ParentWorkflow.TestMode = false;
            Assert.False(booking.IsApplicable(title));
            Assert.True(booking.IsApplicable(bothTitle));
        }

        [Fact]
        public void ExecuteRuleHandsBackTheReturnValue()
        {
            var manager = new Manager();
            manager.AddWorkflow("<KxWorkflow id='Outer'><ReturnValue><ValueSource type='rule' rule='NightsRule' /></ReturnValue></KxWorkflow>");

            // A rule can take its return value from another rule, and an empty or unknown rule id
            // gives null.
            Assert.Equal("4", manager.ExecuteRule("NightsRule", null));
            Assert.Equal("4", manager.ExecuteRule("Outer", null));
            Assert.Null(manager.ExecuteRule("", null));
            Assert.Null(manager.ExecuteRule("NoSuchRule", null));
        }

        [Fact]
        public void TerminatedAndIdleInstancesExpireAfterTheCleardownPeriod()
        {
            var manager = new Manager();
            var terminated = manager.StartWorkflow("Booking", null, null);
            var idle = manager.StartWorkflow("Booking", null, null);
            var active = manager.StartWorkflow("Booking", null, null);
            var moved = Guid.NewGuid();
            // This instance is moved to a new Guid straight away, so from here on it is known only
            // as moved.
            manager.ChangeWorkflowGuid(manager.StartWorkflow("Booking", null, null), moved);
            var workflow = manager.GetActiveWorkflowByIdentifier(terminated);

            Assert.True(manager.TerminateWorkflow(terminated));
            Assert.True(manager.TerminateWorkflow(moved));
            Assert.False(manager.TerminateWorkflow(Guid.NewGuid()));
            // Termination alone does not remove the instance: the same object is still returned
            // until a sweep runs.
            Assert.Same(workflow, manager.GetActiveWorkflowByIdentifier(terminated));

            // The idle instance is made older than the cleardown period and the sweep is made due.
            // ClearWorkflowCache then drops the terminated, idle and moved instances but keeps the
            // active one.
            manager.GetWorkflowByIdentifier(idle).LastAccessed = DateTime.Now.AddMinutes(-manager.CleardownPeriod - 1);
            manager.PassCleardownPeriod();
            manager.ClearWorkflowCache();

            Assert.True(workflow.Expired);
            Assert.Null(manager.GetWorkflowByIdentifier(terminated));
            Assert.Null(manager.GetWorkflowByIdentifier(idle));
            Assert.Null(manager.GetWorkflowByIdentifier(moved));
            Assert.NotNull(manager.GetActiveWorkflowByIdentifier(active));
        }

        [Fact]
        public void ClearChangeGuidAndLogOutOldUser()
        {
            var manager = new Manager();
            var user = Guid.NewGuid();
            var old = manager.StartWorkflow("Booking", null, null);
            var current = manager.StartWorkflow("Booking", null, null);
            foreach (var id in new[] { old, current })
            {
                manager.GetWorkflowByIdentifier(id).KeyObjectIdentifier = user;
                manager.GetWorkflowByIdentifier(id).LoggededInState = true;
            }

            // The other instance of that user is terminated, and the one passed as current is
            // kept.
            Assert.True(manager.LogOutOldUser(user, current));
            Assert.True(manager.GetWorkflowByIdentifier(old).Terminated);
            Assert.False(manager.GetWorkflowByIdentifier(current).Terminated);

            var moved = Guid.NewGuid();
            var workflow = manager.GetWorkflowByIdentifier(current);
            Assert.True(manager.ChangeWorkflowGuid(current, moved));
            Assert.Same(workflow, manager.GetWorkflowByIdentifier(moved));
            Assert.Null(manager.GetWorkflowByIdentifier(current));
            // Moving an instance onto a Guid that is already in use fails.
            Assert.False(manager.ChangeWorkflowGuid(old, moved));

            manager.ClearWorkflow(moved);
            Assert.Null(manager.GetWorkflowByIdentifier(moved));
        }

        [Fact]
        public void LogOutOldUserSurvivesTheSweepItTriggers()
        {
            var manager = new Manager();
            var user = Guid.NewGuid();
            var old = manager.GetWorkflowByIdentifier(manager.StartWorkflow("Booking", null, null));
            var idle = manager.GetWorkflowByIdentifier(manager.StartWorkflow("Booking", null, null));
            old.KeyObjectIdentifier = user;
            old.LoggededInState = true;
            // With an idle instance present and the sweep due, LogOutOldUser triggers the sweep.
            // The old user's instance must still end up terminated, even though the current Guid
            // passed is unknown.
            idle.LastAccessed = DateTime.Now.AddMinutes(-manager.CleardownPeriod - 1);
            manager.PassCleardownPeriod();

            Assert.True(manager.LogOutOldUser(user, Guid.NewGuid()));
            Assert.True(old.Terminated);
            Assert.True(idle.Expired);
        }

        [Fact]
        public void AStepThatThrowsStopsTheRunAndIsTriedAgain()
        {
            var manager = new Manager();
            // The ReturnValue reads an object that is never declared, so its step throws.
            manager.AddWorkflow("<KxWorkflow id='Throws'><ReturnValue><ValueSource type='object' objectid='ghost' /></ReturnValue></KxWorkflow>");
            var id = manager.StartWorkflow("Throws", null, null);

            Assert.False(manager.ExecuteWorkFlow(id));
            // The failed step is not passed over: running again tries the same step and fails
            // again.
            Assert.False(manager.ExecuteWorkFlow(id));
        }

        [Fact]
        public void ResetWorkflowRewindsTheInstanceAndResetsItsObjects()
        {
            var manager = new Manager();
            var pauses = 0;
            var id = manager.StartWorkflow("Booking", null, (wf, a) => pauses++);
            manager.ExecuteWorkFlow(id);
            manager.ExecuteWorkFlow(id);
            var workflow = manager.GetWorkflowByIdentifier(id);

            // Reset puts the guest back to its defaults and rewinds the instance. The next run
            // therefore pauses at the page step again and sets Name to Ann again.
            manager.ResetWorkflow(id);

            Assert.Equal("", Guest(workflow).Name);
            Assert.Equal(0, Guest(workflow).Nights);
            Assert.False(manager.ExecuteWorkFlow(id));
            Assert.Equal(2, pauses);
            Assert.Equal("Ann", Guest(workflow).Name);
        }

        [Fact]
        public void ToXmlLoadsAgainIntoTheSameSteps()
        {
            var manager = new Manager();
            // ToXml output must load into a new manager under the same ids and produce identical
            // XML again. It must also run the same way: pause first, then complete with Ann and 4
            // nights.
            var booking = manager.GetWorkflow("Booking", null).ToXml();
            var rule = manager.GetWorkflow("NightsRule", null).ToXml();

            var reloaded = new WorkflowManager();
            Assert.Equal("BOOKING", reloaded.AddWorkflow(booking));
            Assert.Equal("NIGHTSRULE", reloaded.AddWorkflow(rule));
            Assert.Equal(booking, reloaded.GetWorkflow("Booking", null).ToXml());
            Assert.Equal("4", reloaded.ExecuteRule("NightsRule", null));
            var id = reloaded.StartWorkflow("Booking", null, null);
            Assert.False(reloaded.ExecuteWorkFlow(id));
            Assert.True(reloaded.ExecuteWorkFlow(id));
            Assert.Equal("Ann", Guest(reloaded.GetWorkflowByIdentifier(id)).Name);
            Assert.Equal(4, Guest(reloaded.GetWorkflowByIdentifier(id)).Nights);

            // The literal ValueSource inside WorkflowObject builds the guest through the string
            // constructor. The title's escaped & and quotes must stay escaped when the XML is
            // written back out.
            manager.AddWorkflow("<KxWorkflow id='Named'><WorkflowObject id='guest' assembly='Enterprise.Tests.dll' class='Enterprise.Tests.WorkflowGuest'>" +
                "<ValueSource type='literal' value='Cy' /></WorkflowObject><ExternalAction id='page' objectid='guest' title='Cy &amp; &quot;Co&quot;' /></KxWorkflow>");
            Assert.Equal("NAMED", reloaded.AddWorkflow(manager.GetWorkflow("Named", null).ToXml()));
            var named = reloaded.GetWorkflow("Named", null);
            Assert.Equal("Cy", Guest(named).Name);
            Assert.Contains("Cy &amp; &quot;Co&quot;", named.ToXml());
        }

        [Fact]
        public void ValidateVerboseReportsUnknownObjectBlankPropertyAndBadClass()
        {
            var manager = new WorkflowManager();
            manager.AddWorkflow("<KxWorkflow id='Bad'>" +
                "<WorkflowObject id='broken' assembly='Enterprise.Tests.dll' class='Enterprise.Tests.NoSuchClass' />" +
                "<SetProperty id='a' objectid='ghost' property='Name'><ValueSource type='literal' value='x' /></SetProperty>" +
                "<SetProperty id='b' objectid='broken' property=''><ValueSource type='literal' value='x' /></SetProperty>" +
                "</KxWorkflow>");

            // One report collects the class that cannot be loaded, the undeclared object ghost and
            // the blank property, while a valid rule reports an empty string.
            var report = manager.GetWorkflow("Bad", null).ValidateVerbose();

            Assert.Contains("Object is invalid", report);
            Assert.Contains("Invalid Object name, this object does not exist in this workflow", report);
            Assert.Contains("Property cannot be blank", report);
            Assert.Equal("", new Manager().GetWorkflow("NightsRule", null).ValidateVerbose());
        }

        [Fact]
        public void SetPropertyOnAnUnknownObjectOrPropertyStopsTheRun()
        {
            var manager = new Manager();
            manager.AddWorkflow("<KxWorkflow id='Ghost'><SetProperty id='a' objectid='ghost' property='Name'><ValueSource type='literal' value='x' /></SetProperty></KxWorkflow>");
            manager.AddWorkflow("<KxWorkflow id='NoProperty'><WorkflowObject id='guest' assembly='Enterprise.Tests.dll' class='Enterprise.Tests.WorkflowGuest' />" +
                "<SetProperty id='a' objectid='guest' property='Missing'><ValueSource type='literal' value='x' /></SetProperty></KxWorkflow>");

            // A SetProperty on an undeclared object, or on a property the class lacks, makes the
            // run return false.
            Assert.False(manager.ExecuteWorkFlow(manager.StartWorkflow("Ghost", null, null)));
            Assert.False(manager.ExecuteWorkFlow(manager.StartWorkflow("NoProperty", null, null)));
        }

        [Fact]
        public void AddStrikeBlocksAnAddressThroughTheManager()
        {
            // Strikes added through the manager count on its BruteForce blocker, so the fifth
            // strike, made on the blocker directly, blocks the address.
            var manager = new WorkflowManager();
            for (var i = 0; i < 4; i++)
            {
                manager.AddStrike("192.0.2.7");
            }
            Assert.True(manager.BruteForce.AddStrike("192.0.2.7"));
        }
    }
}
