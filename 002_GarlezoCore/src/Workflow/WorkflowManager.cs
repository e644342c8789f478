/*
 * Keeps workflow definitions as XML text keyed by upper-case workflow ID, and running instances
 * keyed by Guid. Definitions are added from a string, from a file, or, when configured, from
 * WORKFLOW resources at construction. Each start or rule call parses a fresh Workflow from the
 * stored text, so instances never share a parsed tree. StartWorkflow registers an instance. Each
 * lookup by Guid first calls ClearWorkflowCache, which runs at most once per cleardown period and
 * removes instances that are idle or terminated. Termination, logging out older sessions and
 * re-keying all work on the same instance map.
 */
namespace Garlezo.Core.Workflow
{
	using System;
    using System.Collections;
    using System.Xml;
    using System.IO;
	using System.Collections.Generic;
    using Garlezo.Core.Exceptions;
    using Garlezo.Core.Utility;
    using Garlezo.Core.Configuration;
    using Garlezo.Core.Resources;
	using Garlezo.Core.Security;
	using System.Configuration;

	#region WorkflowManager
	[Serializable]
	public class WorkflowManager
	{
		/// <summary>
		/// Entries can hold null after ClearWorkflow or ChangeWorkflowGuid, so every loop over the
		/// values checks for null.
		/// </summary>
		private SortedList<Guid, Workflow> _workflows = new SortedList<Guid, Workflow>();
		/// <summary>
		/// Maps an upper-case workflow ID to the full XML text of its definition.
		/// </summary>
		private Hashtable _workflowSchema = new Hashtable();

		private KxBruteForceBlocker bruteForce = new KxBruteForceBlocker();

        /// <summary>
        /// Any value below 5 counts as unset. Examples: an app setting of "2" stays below 5 and
        /// becomes 60. Text that is not a number throws, the error is caught, and the period
        /// becomes 60. A missing setting converts to 0 and also becomes 60. A value below 5 given
        /// through the setter is replaced on the next read.
        /// </summary>
        public int CleardownPeriod
        {
            get
            {
                if (cleardownPeriod < 5)
                {
                    try
                    {
                        cleardownPeriod = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["CleardownPeriod"]);
                    }
                    catch
                    {
                        //not a valid integer.. do nothing
                    }
                }
                if (cleardownPeriod < 5)
                {
                    cleardownPeriod = 60;
                }
                return cleardownPeriod;
            }
            set { cleardownPeriod = value; }
        } // In Minutes

        /// <summary>
        /// Starts at -1 so the first read consults the configuration.
        /// </summary>
        protected int cleardownPeriod = -1;
        /// <summary>
        /// Because it starts at construction time, the first sweep can happen only one full period
        /// later.
        /// </summary>
        protected DateTime LastCleardown = DateTime.Now;

        public Garlezo.Core.Security.KxBruteForceBlocker BruteForce
        {
            get
            {
                return bruteForce;
            }
            set
            {
                bruteForce = value;
            }
        }

		#region public WorkflowManager()
		public WorkflowManager()
		{
			// Without this setting, definitions exist only after AddWorkflow or LoadWorkflowFile
			// is called.
			if (KxDbConfiguration.GetConfigurationBool("LoadWorkflowfromDb", false))
			{
				LoadWorkflowFromDb();
			}
		}

        #endregion
        #region public string AddWorkflow(string xmlText)
        /// <summary>
        /// Returns the upper-case workflow ID. On any parse or load failure the error is logged and
        /// null is returned.
        /// </summary>
        public string AddWorkflow(string xmlText)
        {
            try
            {
                XmlDocument workflowDocument = new XmlDocument();
                workflowDocument.XmlResolver = null;
                workflowDocument.LoadXml(xmlText);
                return LoadWorkflow(workflowDocument);
            }
            catch (Exception ex)
            {
                KxLogger.LogActivity(this, "AddWorkflow", ex.Message, "");
            }
            return null;
        }
		#endregion
		#region public string LoadWorkflowFile(string filename)
		/// <summary>
		/// Returns an empty string for a null or empty name, a missing file or a read failure. It
		/// returns null when the file's content fails in AddWorkflow.
		/// </summary>
		public string LoadWorkflowFile(string filename)
		{
			string ret = "";
			try
			{
				if (filename != "" && filename != null)
				{
					if (File.Exists(filename))
					{
						XmlDocument workflowDocument = new XmlDocument();
						using (StreamReader sr = new StreamReader(filename))
						{
							String line = "";

							line = sr.ReadToEnd();

							sr.Close();

							ret = this.AddWorkflow(line);
						}
					}
				}
                return ret;
			}
			catch (Exception e)
			{
				KxLogger.LogActivity(this, "LoadWorkflowFile", e.Message, "");
				return ret;
			}
		}
		#endregion
		#region private string LoadWorkflow(XmlDocument workflowDocument)
		/// <summary>
		/// A second definition with the same ID, whatever its case, is not cached; the first one
		/// stays.
		/// </summary>
		private string LoadWorkflow(XmlDocument workflowDocument)
		{
			// Parses the definition once only to learn its ID. The text stored is the document's
			// InnerXml.
			Workflow w = new Workflow(workflowDocument.SelectSingleNode("/KxWorkflow"), this, null);
			try
			{
				// The upper-case ID is returned whether or not the text was stored, so a caller
				// cannot tell that a duplicate was ignored.
				if (!_workflowSchema.ContainsKey(w.ItemID.ToUpper()))
                {
                    _workflowSchema.Add(w.ItemID.ToUpper(), workflowDocument.InnerXml);
				}
			}
			catch (Exception ex)
			{
				KxLogger.LogActivity(this, "LoadWorkflow", ex.Message, "");
			}
			return w.ItemID.ToUpper();
        }

        #endregion

        #region public void ClearWorkflowCache()
        /// <summary>
        /// Check for expired Workflows
        /// </summary>
        public void ClearWorkflowCache()
        {
            // Example with a period of 60 and a last sweep at 10:00. A call at 10:30 does nothing.
            // A call at 11:01 removes instances last accessed before 10:01 and any that are
            // Terminated, and flags them Expired first. Null entries are skipped and their keys
            // stay in the map.
            if (LastCleardown < DateTime.Now.AddMinutes(-CleardownPeriod))
            {
                LastCleardown = DateTime.Now;
                // Keys are collected first and removed after the loop, because removing from the
                // SortedList while enumerating its Values would break the enumeration.
                List<Guid> ListForRemoval = new List<Guid>();
                try
                {
                    foreach (Workflow wrkFlow in _workflows.Values)
                    {
                        if (wrkFlow != null)
                        {
                            if (wrkFlow.LastAccessed < DateTime.Now.AddMinutes(-CleardownPeriod) || wrkFlow.Terminated)
                            {
                                wrkFlow.Expired = true;
                                ListForRemoval.Add(wrkFlow.Identifier);
                            }
                        }
                    }
                    foreach (Guid g in ListForRemoval)
                    {
                        _workflows.Remove(g);
                    }
                }
                catch (Exception ex)
                {
                    KxLogger.LogActivity(this, "ClearWorkflowCache", ex.Message, "");
                }
            }
        }
        #endregion
        #region private void LoadWorkflowFromDb()
        /// <summary>
        /// Each datarow's data element is translated and then keyed by its workflow ID. A row that
        /// fails to parse is skipped, and of two rows with the same ID the first is kept.
        /// </summary>
        private void LoadWorkflowFromDb()
        {
            XmlDocument doc = KxResource.GetResourcesByType("WORKFLOW");
            XmlNodeList nodes = doc.SelectNodes("//resources/datarow");

            string xmlResource;
            string key;

            foreach (XmlNode node in nodes)
            {
                if (node != null)
                {
                    xmlResource = KxXmlUtils.GetNodeValue(node, "data", "");
                    // The key is read from the translated text, and that translated text is what
                    // gets stored.
                    xmlResource = KxResource.Translate(xmlResource);

                    key = GetWorkflowId(xmlResource);
                    // GetWorkflowId returns an empty string when the text does not parse, so such
                    // a row is skipped.
                    if (!string.IsNullOrEmpty(key) && !_workflowSchema.ContainsKey(key.ToUpper()))
                    {
                        _workflowSchema.Add(key.ToUpper(), xmlResource);
                    }
                }
            }
        } //LoadWorkflowFromDb
        #endregion

        #region public object ExecuteRule(string rulename, Workflow parentworkflow)
        /// <summary>
        /// Excute a single rule; null when the rule name is empty or unknown.
        /// </summary>
        public object ExecuteRule(string rulename, Workflow parentworkflow)
        {
            // The instance is built with parentworkflow as its parent and is never put in
            // _workflows, so Guid lookups and sweeps never see it. The workflow's ReturnValue is
            // returned whatever Execute reported.
            object ret = null;

            if (rulename != string.Empty)
            {
                Workflow wrkFlow = GetWorkflow(rulename, parentworkflow);
                if (wrkFlow != null)
                {
                    wrkFlow.Execute();
                    ret = wrkFlow.ReturnValue;
                }
            }
            return ret;
        } //ExecuteRule
        #endregion

        /// <summary>
        /// Builds a whole Workflow only to read its ItemID. The ID keeps its case, and an empty
        /// string is returned on any failure.
        /// </summary>
        public string GetWorkflowId(string source)
        {
            string ret = "";
            try
            {
                XmlDocument workflowDocument = new XmlDocument();
                workflowDocument.XmlResolver = null;
                workflowDocument.LoadXml(source);

                Workflow w = new Workflow(workflowDocument.SelectSingleNode("/KxWorkflow"), this, null);
                ret = w.ItemID;
            }
            catch (Exception ex)
            {
                KxLogger.LogActivity(this, "GetWorkflowId", ex.Message, "");
            }
            return ret;
        }
        #region public Workflow GetWorkflow(string id, Workflow parent)
        public Workflow GetWorkflow(string id, Workflow parent)
        {
            return LoadWorkflowFromCache(id, parent);
        }

        /// <summary>
        /// The lookup ignores case. Each call parses the stored text into a new, independent
        /// instance. An unknown ID gives null.
        /// </summary>
        protected Workflow LoadWorkflowFromCache(string Id, Workflow parent)
        {
            Workflow w = null;
            if (_workflowSchema.ContainsKey(Id.ToUpper()))
            {
                XmlDocument workflowDocument = new XmlDocument();
                workflowDocument.XmlResolver = null;
                workflowDocument.LoadXml(_workflowSchema[Id.ToUpper()].ToString());
                w = new Workflow(workflowDocument.SelectSingleNode("/KxWorkflow"), this, parent);
            }
            return w;
        }
        #endregion
        #region public Guid StartWorkflow(string name, EventHandler onComplete, ExternalAction onExternalAction)
        /// <summary>
        /// Returns Guid.Empty when no definition matches. The handlers are attached before the
        /// instance is registered, so it is fully wired before any caller can look it up.
        /// </summary>
        public Guid StartWorkflow(string name, EventHandler onComplete, ExternalAction onExternalAction)
        {
            Guid g = Guid.Empty;
            Workflow w = LoadWorkflowFromCache(name, null);
            if (w != null)
            {
                if (onComplete != null)
                {
                    w.OnComplete += onComplete;
                }
                if (onExternalAction != null)
                {
                    w.OnExternalAction += onExternalAction;
                }
                g = w.Identifier;
                _workflows.Add(w.Identifier, w);
            }
            return g;
        }
        #endregion
        #region public Workflow GetActiveWorkflowByIdentifier(Guid identifier)
        /// <summary>
        /// Also returns null for an instance flagged Expired.
        /// </summary>
        public Workflow GetActiveWorkflowByIdentifier(Guid identifier)
        {
            Workflow wrkFlow = this.GetWorkflowByIdentifier(identifier);

            if (wrkFlow != null && !wrkFlow.Expired)
            {
                return wrkFlow;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The sweep runs first, so an instance idle for longer than the period is removed before
        /// the lookup. An unknown key and a cleared key both return null.
        /// </summary>
        public Workflow GetWorkflowByIdentifier(Guid identifier)
        {
            ClearWorkflowCache();

            Workflow wrkFlow = null;
            if (_workflows.ContainsKey(identifier))
            {
                wrkFlow = _workflows[identifier];
            }
            return wrkFlow;
        }
        #endregion

        #region public bool ExecuteWorkFlow(Guid identifier)
        /// <summary>
        /// Returns false when no live instance has this identifier.
        /// </summary>
        public bool ExecuteWorkFlow(Guid identifier)
        {
            Workflow wrkFlow = this.GetWorkflowByIdentifier(identifier);
            bool ret = false;
            if (wrkFlow != null)
            {
                ret = wrkFlow.Execute();
            }
            return ret;
        }
        #endregion
        #region public bool ExecuteWorkFlow(Guid identifier, string overrideStart)
        public bool ExecuteWorkFlow(Guid identifier, string overrideStart)
        {
            Workflow wrkFlow = this.GetWorkflowByIdentifier(identifier);
            bool ret = false;
            if (wrkFlow != null)
            {
                ret = wrkFlow.Execute(overrideStart);
            }
            return ret;
        }
        #endregion
        #region public void ClearWorkflow(Guid identifier)
        /// <summary>
        /// Sets the entry to null instead of removing it. ContainsKey stays true, lookups return
        /// null, and sweeps skip the key.
        /// </summary>
        public void ClearWorkflow(Guid identifier)
        {
            try
            {
                if (_workflows.ContainsKey(identifier))
                {
                    _workflows[identifier] = null;
                }
            }
            catch (Exception e)
            {
                KxLogger.LogActivity(this, "ClearWorkflow", e.Message, "");
            }
        }
        #endregion
        #region public void ResetWorkflow(Guid identifier)
        public void ResetWorkflow(Guid identifier)
        {
            Workflow wrkFlow = this.GetWorkflowByIdentifier(identifier);
            if (wrkFlow != null)
            {
                wrkFlow.Reset();
            }
        }
        #endregion

		#region LogOutOldUser(Guid userGuid, Guid WorkflowId)
		/// <summary>
		/// Check cache for an old workflow id for a user.
		/// if found attempt to terminate this workflow
		/// </summary>
		/// <returns></returns>
		public bool LogOutOldUser(Guid userGuid, Guid WorkflowId)
		{
			bool ret = false;
			
			// Iterates over a copy because TerminateWorkflow runs a sweep that can remove entries
			// during this loop. The result is that of the last match, and it is false when no
			// other logged-in session of this user exists.
			foreach (Workflow w in new List<Workflow>(_workflows.Values))
			{
				if (  w != null &&
					w.Identifier != WorkflowId && 
					w.KeyObjectIdentifier == userGuid && 
					w.LoggededInState)
				{
					ret = TerminateWorkflow(w.Identifier);
				}
			}
			return ret;
		}
		#endregion

        #region public bool TerminateWorkflow(Guid identifier)
        public bool TerminateWorkflow(Guid identifier)
        {
            bool ret = false;
            try
            {
                Workflow wrkFlow = this.GetWorkflowByIdentifier(identifier);
                if (wrkFlow != null)
                {
					// Terminated instances are removed only by a sweep that actually runs. If less
					// than a period has passed since the last sweep, the instance stays in the map
					// until a later one.
					wrkFlow.Terminated = true;
					ClearWorkflowCache();
                    ret = true;
                }
            }
            catch (Exception e)
            {
                KxLogger.LogActivity(this, "TerminateWorkflow", e.Message, "");
            }
            return ret;
        }
        #endregion

		#region BruteForceAddStrike()
		/// <summary>
		/// Forwards to the shared blocker, whose instance can be swapped through BruteForce.
		/// </summary>
		public bool AddStrike(string ipaddress)
		{
			return BruteForce.AddStrike(ipaddress);
		}
		#endregion
    /// <summary>
    /// Checks stored definitions, not running instances, ignoring case.
    /// </summary>
    public bool WorkflowSchemaLoaded(string WrkfID)
    {
      bool ret = false;
      if (_workflowSchema.ContainsKey(WrkfID.ToUpper()))
      {
        ret = true;
      }
      return ret;
    }
    #region public bool ChangeWorkflowGuid(Guid old, Guid newguid)
    /// <summary>
    /// Re-registers an instance under newguid, gives it that Identifier, and nulls the old key. Add
    /// throws if newguid already exists, which returns false.
    /// </summary>
    public bool ChangeWorkflowGuid(Guid old, Guid newguid)
    {
      // Returns true even when old is unknown or was swept away during the lookup, and in that
      // case nothing changes. The new key is added before the old one is nulled, so a failed Add
      // leaves the old registration as it was.
      bool ret = true;
      try
      {
        if (_workflows.ContainsKey(old))
        {
          Workflow wrkFlow = this.GetWorkflowByIdentifier(old);
          if (wrkFlow != null)
          {
            _workflows.Add(newguid, wrkFlow);
            _workflows[old] = null;
            wrkFlow.Identifier = newguid;
          }
        }
      }
      catch (Exception e)
      {
        KxLogger.LogActivity(this, "ChangeWorkflowGuid", e.Message, "");
        ret = false;
      }
      return ret;
    }
    #endregion
	}
	#endregion
}
