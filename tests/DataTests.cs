/*
 * Runs KxData against a live database, covering table statements, stored procedures, dynamic and
 * static SQL, transactions, audit rows, error logging, configuration values and workflow loading.
 * AddGuest inserts a Guest row with one value of each type in use. Later selects read those values
 * back through GetNodesFromData to check how each type comes out in the XML. Facts give their rows
 * their own names, flags or date ranges and filter on them, so rows written by other facts do not
 * change their counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Garlezo.Core.Base;
using Garlezo.Core.Configuration;
using Garlezo.Core.Data;
using Garlezo.Core.Database;
using Garlezo.Core.Utility;
using Garlezo.Core.Workflow;
using Xunit;

namespace Enterprise.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The audit row is expected to store the value of GetId, "42", as its identifier.
        /// </summary>
        private class AuditedGuest : KxBaseClass
        {
            public override string GetId()
            {
                return "42";
            }
        }

        /// <summary>
        /// xUnit creates a new instance for each fact, so EnsureSchema runs before every fact.
        /// </summary>
        public DataTests()
        {
            Database.EnsureSchema();
        }

        /// <summary>
        /// The auto key of 0 makes the insert fetch the new identity, which Execute exposes as
        /// Identifier and which this method returns.
        /// </summary>
        private static int AddGuest(string name, DateTime arrival, int locked = 0)
        {
            var data = new KxData("guest", "Guest", TargetType.Table, ActionType.Insert);
            data.AutoKeyField = new KxDataValue("GuestId", 0, KxValueType.Int);
            data.AddParameter("Name", name, KxValueType.String);
            data.AddParameter("Nights", 2, KxValueType.Int);
            data.AddParameter("VIP", true, KxValueType.Boolean);
            data.AddParameter("Arrival", arrival, KxValueType.DateTime);
            data.AddParameter("GuestKey", new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), KxValueType.Guid);
            // Bytes are passed under KxValueType.String, and the select below expects them back
            // Base64-encoded.
            data.AddParameter("Photo", new byte[] { 1, 2, 3 }, KxValueType.String);
            data.AddParameter("Notes", "quiet room", KxValueType.Text);
            // The stored-procedure delete test passes 1 here and expects that guest's deletion to
            // be refused.
            data.AddParameter("Locked", locked, KxValueType.Int);
            Assert.True(data.Execute(), data.LastError);
            return data.Identifier;
        }

        /// <summary>
        /// Asserts the statement ran, showing LastError if it did not, and returns one XML node per
        /// row, with lower-case column names as element names.
        /// </summary>
        private static XmlNodeList Select(KxData data)
        {
            Assert.True(data.Execute(), data.LastError);
            return data.GetNodesFromData();
        }

        [Fact]
        public void TableStatementsInsertSelectUpdateDeleteAndScalars()
        {
            var first = AddGuest("Table Ann", new DateTime(2026, 3, 1, 14, 30, 0));
            var second = AddGuest("Table Bob", new DateTime(2026, 3, 9));
            AddGuest("Table Cy", new DateTime(2026, 4, 1));
            // Back-to-back inserts get consecutive identities, so the second is the first plus
            // one.
            Assert.Equal(first + 1, second);

            var select = new KxData("guests", "Guest", TargetType.Table, ActionType.Select);
            // The range holds Ann and Bob. Cy falls outside it, so the Name <> filter changes
            // nothing here, and every AddGuest row has notes, so the IS NOT NULL filter keeps them
            // all.
            select.AddBETWEENKeyField("Arrival", new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), KxValueType.DateTime);
            select.AddNEKeyField("Name", "Table Cy", KxValueType.String);
            select.AddNEKeyField("Notes", DBNull.Value, KxValueType.Text);
            select.AddOrderField("Name", KxDataOrderType.Descending);
            var rows = Select(select);

            // Descending Name order puts Bob first, so Ann is rows[1].
            Assert.Equal(new[] { "Table Bob", "Table Ann" }, rows.Cast<XmlNode>().Select(r => r["name"].InnerText));
            var ann = rows[1];
            // Booleans come back as True, datetimes in the current culture's "F" pattern, guids as
            // text, and bytes and Text columns Base64-encoded.
            Assert.Equal("True", ann["vip"].InnerText);
            Assert.Equal(new DateTime(2026, 3, 1, 14, 30, 0).ToString("F"), ann["arrival"].InnerText);
            Assert.Equal("6f9619ff-8b86-d011-b42d-00c04fc964ff", ann["guestkey"].InnerText);
            Assert.Equal(KxBase64.Base64Encode(new byte[] { 1, 2, 3 }), ann["photo"].InnerText);
            Assert.Equal("quiet room", KxBase64.Base64Decode(ann["notes"].InnerText));
            // Running the same KxData a second time must still give exactly the two rows.
            Assert.Equal(2, Select(select).Count);

            var update = new KxData("guest", "Guest", TargetType.Table, ActionType.Update);
            // Only the first guest's Nights changes, to 9, and the scalar below expects that to be
            // the table's maximum.
            update.AutoKeyField = new KxDataValue("GuestId", first, KxValueType.Int);
            update.AddParameter("Nights", 9, KxValueType.Int);
            Assert.True(update.Execute(), update.LastError);

            var max = new KxData("guest", "Guest", TargetType.Table, ActionType.Scalar) { ScalarField = "Nights" };
            Assert.Equal(9, Convert.ToInt32(max.ExecuteScalar()));

            var delete = new KxData("guest", "Guest", TargetType.Table, ActionType.Delete);
            // Deleting by Name removes Bob, leaving Ann and Cy in the wider range counted below,
            // which gives 2.
            delete.AddKeyField("Name", "Table Bob", KxValueType.String);
            Assert.True(delete.Execute(), delete.LastError);

            var count = new KxData("guest", "Guest", TargetType.Table, ActionType.ScalarCount);
            count.AddBETWEENKeyField("Arrival", new DateTime(2026, 3, 1), new DateTime(2026, 4, 30), KxValueType.DateTime);
            Assert.Equal(2, count.ExecuteScalarCount());
        }

        [Fact]
        public void StoredProceduresSelectInsertUpdateDeleteAndExecute()
        {
            // A stored-procedure insert with no parameters. The select below expects the defaults
            // Walk-in and 2 nights back.
            var create = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Insert);
            create.AutoKeyField = new KxDataValue("GuestId", 0, KxValueType.Int);
            Assert.True(create.Execute(), create.LastError);
            Assert.True(create.Identifier > 0);

            var update = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Update);
            update.AutoKeyField = new KxDataValue("GuestId", create.Identifier, KxValueType.Int);
            Assert.True(update.Execute(), update.LastError);

            var select = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Select);
            select.AutoKeyField = new KxDataValue("GuestId", create.Identifier, KxValueType.Int);
            var row = Select(select)[0];
            Assert.Equal("Walk-in", row["name"].InnerText);
            Assert.Equal("2", row["nights"].InnerText);

            var names = Select(new KxData("guests", "GuestNames", TargetType.StoredProc, ActionType.ExecuteProcedure));
            Assert.Contains("Walk-in", names.Cast<XmlNode>().Select(r => r["name"].InnerText));

            // A guest with Locked = 1 makes the delete procedure fail, and Execute reports that as
            // false.
            var locked = AddGuest("Proc Locked", DateTime.Today, 1);
            var refused = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Delete);
            refused.AutoKeyField = new KxDataValue("GuestId", locked, KxValueType.Int);
            Assert.False(refused.Execute());

            var delete = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Delete);
            delete.AutoKeyField = new KxDataValue("GuestId", create.Identifier, KxValueType.Int);
            Assert.True(delete.Execute(), delete.LastError);
            // The table is counted directly, without KxData.
            Assert.Equal(0, Database.Count("Guest", "GuestId = " + create.Identifier));
        }

        [Fact]
        public void StoredProceduresTakeKeyFieldsAndParameters()
        {
            var create = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Insert);
            create.AutoKeyField = new KxDataValue("GuestId", 0, KxValueType.Int);
            create.AddParameter("Name", "Proc Ann", KxValueType.String);
            Assert.True(create.Execute(), create.LastError);

            var select = new KxData("guest", "Guest", TargetType.StoredProc, ActionType.Select);
            // A key field, rather than the auto key, carries GuestId to the select procedure.
            select.AddKeyField("GuestId", create.Identifier, KxValueType.Int);
            Assert.Equal("Proc Ann", Select(select)[0]["name"].InnerText);
        }

        [Fact]
        public void AuditLogAndBreadcrumbTrailWriteTheirRows()
        {
            // Two audit calls are made for the same class, one with details and one without. The
            // select expects a single row, so the call without AuditDetails is expected to write
            // nothing.
            new KxData().ExecuteAuditLog(new AuditedGuest { AuditDetails = "checked in" });
            new KxData().ExecuteAuditLog(new AuditedGuest());
#pragma warning disable 612
            new KxData().BreadcrumbTrail("http://from/", "127.0.0.9", "ann", "http://to/");
#pragma warning restore 612

            var audit = new KxData("audit", "KxWebAudit", TargetType.Table, ActionType.Select);
            audit.AddKeyField("ClassName", "AuditedGuest", KxValueType.String);
            var rows = Select(audit);
            Assert.Equal(1, rows.Count);
            Assert.Equal("42", rows[0]["identifier"].InnerText);
            // Audit text comes back Base64-encoded, so it is decoded before comparing.
            Assert.Equal("checked in", KxBase64.Base64Decode(rows[0]["audittext"].InnerText));
            Assert.Equal(1, Database.Count("Breadcrumbs", "ClientIP = '127.0.0.9' AND UserName = 'ann' AND CurrentUrl = 'http://to/'"));
        }

        [Fact]
        public void StaticAndDynamicSqlWithTextFromTheResourceTable()
        {
            AddGuest("Dynamic Dee", DateTime.Today);
            // Stores the SQL under the name GuestByName with type SQL. The Dynamic KxData below
            // names this resource instead of carrying SQL itself.
            var resource = new KxData("resource", "KxResource", TargetType.Table, ActionType.Insert);
            resource.AddParameter("Name", "GuestByName", KxValueType.String);
            resource.AddParameter("Type", "SQL", KxValueType.String);
            resource.AddParameter("Data", "SELECT Name, Nights FROM Guest WHERE Name = @Name", KxValueType.Text);
            Assert.True(resource.Execute(), resource.LastError);

            var dynamic = new KxData("guest", "GuestByName", TargetType.Dynamic, ActionType.Select);
            dynamic.AddParameter("Name", "Dynamic Dee", KxValueType.String);
            Assert.Equal("2", Select(dynamic)[0]["nights"].InnerText);

            // With a Static target, the second argument is the SQL itself.
            var stat = new KxData("guest", "SELECT Name FROM Guest WHERE Name = @Name", TargetType.Static, ActionType.Scalar);
            stat.AddParameter("Name", "Dynamic Dee", KxValueType.String);
            Assert.Equal("Dynamic Dee", stat.ExecuteScalar());

            var count = new KxData("guest", "SELECT COUNT(1) FROM Guest WHERE Name = @Name", TargetType.Static, ActionType.ScalarCount);
            count.AddParameter("Name", "Dynamic Dee", KxValueType.String);
            Assert.Equal(1, count.ExecuteScalarCount());
        }

        [Fact]
        public void TransactionsKeepStatementsOnFinaliseAndDropThemOnCancel()
        {
            foreach (var keep in new[] { true, false })
            {
                var master = new KxData();
                // Initialise gives the master the connection and transaction that each insert
                // joins through Execute(master), and that the scalar below takes directly.
                master.Initialise();
                foreach (var name in new[] { "Tx One", "Tx Two" })
                {
                    var insert = new KxData("guest", "Guest", TargetType.Table, ActionType.Insert);
                    // keep is appended to each name, so each pass of the loop counts only its own
                    // two rows.
                    insert.AddParameter("Name", name + keep, KxValueType.String);
                    Assert.True(insert.Execute(master), insert.LastError);
                }
                // Runs on the master's connection and transaction while it is still open. Its
                // result is not checked.
                var scalar = new KxData("guest", "Guest", TargetType.StoredProc) { Connection = master.Connection, Transaction = master.Transaction };
                scalar.AddKeyField("GuestId", 0, KxValueType.Int);
                scalar.ExecuteScalar();
                // Finalise is expected to keep both inserts (count 2), and Cancel to drop them
                // (count 0).
                if (keep) master.Finalise(); else master.Cancel();

                Assert.Equal(keep ? 2 : 0, Database.Count("Guest", "Name LIKE 'Tx %" + keep + "'"));
            }
        }

        [Fact]
        public void AFailingStatementReturnsFalseAndIsLogged()
        {
            var data = new KxData("x", "SELECT * FROM NoSuchTable", TargetType.Static, ActionType.Select);

            // A failing statement makes Execute return false with the database's message in
            // LastError, and logs one CoreExceptions row for KxData and ExecuteDynamicSql.
            Assert.False(data.Execute());
            Assert.Contains("no such table: NoSuchTable", data.LastError);
            Assert.Equal(1, Database.Count("CoreExceptions", "ClassName = 'KxData' AND Method = 'ExecuteDynamicSql'"));
            // An update with nothing to set fails while building its SQL. LastError holds
            // MakeSql's message, and the logged row names Execute with the table name as
            // ExtraInfo.
            var failed = new KxData("guest", "Guest", TargetType.Table, ActionType.Update);
            Assert.False(failed.Execute());
            Assert.Equal("No parameters to update.", failed.LastError);
            Assert.Equal(1, Database.Count("CoreExceptions", "Method = 'Execute' AND ExtraInfo LIKE 'Guest'"));
        }

        [Fact]
        public void BetweenKeyBindsBothBounds()
        {
            AddGuest("Between Early", new DateTime(2025, 1, 5));
            AddGuest("Between Late", new DateTime(2025, 1, 25));
            var select = new KxData("guests", "Guest", TargetType.Table, ActionType.Select);
            select.AddBETWEENKeyField("Arrival", new DateTime(2025, 1, 1), new DateTime(2025, 1, 31), KxValueType.DateTime);

            // Both guests sit inside the range, so a count of 2 shows that both bound parameters
            // took their values.
            Assert.Equal(2, Select(select).Count);
        }

        [Fact]
        public void MasterDatabasesListsTheDatabasesInNameOrder()
        {
            // The list is read over a connection to master and is expected to come back in ordinal
            // name order.
            var names = new MasterDatabases().ListAllDatabases("Data Source=127.0.0.1,18433;Initial Catalog=master;User ID=kx;Password=kx;Encrypt=false");

            Assert.Contains("Garlezo", names);
            Assert.Contains("master", names);
            Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);
        }

        [Fact]
        public void ConfigurationReadsBackWhatWasWrittenAndDefaultsWhenMissing()
        {
            KxDbConfiguration.SetConfiguration("Test.Colour", "red");
            // Writing the same key twice keeps the last value.
            KxDbConfiguration.SetConfiguration("Test.Colour", "blue");
            KxDbConfiguration.SetConfiguration("Test.Count", 7);

            Assert.Equal("blue", KxDbConfiguration.GetConfiguration("Test.Colour"));
            Assert.Equal(7, KxDbConfiguration.GetConfigurationInt("Test.Count"));
            // A missing key returns the given default, and a non-numeric value read as an int
            // gives 0.
            Assert.Equal("none", KxDbConfiguration.GetConfiguration("Test.Missing", "none"));
            Assert.True(KxDbConfiguration.GetConfigurationBool("Test.Missing", true));
            Assert.Equal(0, KxDbConfiguration.GetConfigurationInt("Test.Colour"));
        }

        [Fact]
        public void WorkflowManagerLoadsWorkflowDefinitionsFromTheResourceTable()
        {
            const string rule = "<KxWorkflow id='DbRule'><ReturnValue><ValueSource type='literal' value='from db' /></ReturnValue></KxWorkflow>";
            // Four rows share one name: the rule twice and two texts that are not workflow XML.
            // The manager is still expected to load the rule.
            foreach (var data in new[] { rule, "not a workflow", "nor this", rule })
            {
                var resource = new KxData("resource", "KxResource", TargetType.Table, ActionType.Insert);
                resource.AddParameter("Name", "DbRule", KxValueType.String);
                resource.AddParameter("Type", "WORKFLOW", KxValueType.String);
                resource.AddParameter("Data", data, KxValueType.Text);
                Assert.True(resource.Execute(), resource.LastError);
            }

            // Switched on only for this fact and switched off in finally, so other facts read it
            // as False.
            KxDbConfiguration.SetConfiguration("LoadWorkflowfromDb", "True");
            try
            {
                var manager = new WorkflowManager();
                Assert.True(manager.WorkflowSchemaLoaded("DbRule"));
                // With null input, the rule returns the literal value from its ReturnValue.
                Assert.Equal("from db", manager.ExecuteRule("DbRule", null));
            }
            finally
            {
                KxDbConfiguration.SetConfiguration("LoadWorkflowfromDb", "False");
            }
        }
    }
}
