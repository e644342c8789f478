/*
 * Defines a workflow step that pauses its parent workflow and hands itself to the workflow's
 * external-action handler, together with a keyed set of values for an extender object. GetXmlInfo
 * reads the attributes and then LoadValues fills _values in three passes. First come the
 * Values/extenderValue child nodes. If there are none, the base64 config property bag is decoded.
 * Last, any readable and writable property of the object named by objectid that still has no entry
 * is added. GetValueSource and IsApplicable pick a Test or Live entry over a Both entry for the
 * same property, and ToXml writes the step back with its values.
 */
#region using
using System;
using System.Xml;
using System.Reflection;
using System.Security;
using System.Collections;
using Garlezo.Core.Utility;
using Garlezo.Core.Exceptions;
using System.Collections.Generic;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public class WorkflowExternalAction : WorkflowAction
	public class WorkflowExternalAction : WorkflowAction
	{
        #region protected SortedList<string, WorkflowExternalValueSource> _values
        /// <summary>
        /// Keyed by each value source's UniqueKey. The lookups in this class build keys as the
        /// upper-case property name, a colon and BOTH, LIVE or TEST. Being a SortedList, ToXml
        /// emits the entries in key order.
        /// </summary>
        protected SortedList<string, WorkflowExternalValueSource> _values = new SortedList<string, WorkflowExternalValueSource>();
		public SortedList<string, WorkflowExternalValueSource>  Values
		{
			get{return _values;}
			set{_values = value;}
		}
		#endregion
        #region protected string _actionID
        protected string _actionID = string.Empty;
        public string ActionID
		{
			get{return _actionID;}
			set{_actionID = value;}
		}
		#endregion
        #region protected string _objectId
        protected string _objectId = string.Empty;
        public string ObjectId
		{
			get{return _objectId;}
			set{_objectId = value;}
		}
		#endregion
        #region protected string _config
        protected string _config = string.Empty;
        public string Config
		{
			get{return _config;}
			set{_config = value;}
		}
		#endregion
        #region protected int _progress
        protected int _progress = 0;
        public int Progress
		{
			get{return _progress;}
			set{_progress = value;}
		}
		#endregion
        #region protected string _rule
        protected string _rule = string.Empty;
        public string Rule
		{
			get{return _rule;}
			set{_rule = value;}
		}
		#endregion
        #region protected string _title
        protected string _title = string.Empty;
        public string Title
		{
			get{return _title;}
			set{_title = value;}
		}
		#endregion
        #region protected bool _log
        protected bool _log = false;
        public bool Log
		{
			get{return _log;}
			set{_log = value;}
		}
        #endregion

        #region protected DateTime? timeStarted
        protected DateTime? timeStarted = null;
        public DateTime? TimeStarted
        {
            get { return timeStarted; }
            set { timeStarted = value; }
        }

        #endregion

		#region public WorkflowExternalAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowExternalAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion
		#region protected override void GetXmlInfo()
		/// <summary>
		/// The base attributes are read first. LoadValues runs last because it needs both _config
		/// and _objectId.
		/// </summary>
		protected override void GetXmlInfo()
		{	
			base.GetXmlInfo();
			_actionID = GetAttribute("actionid");
			_objectId = GetAttribute("objectid");
			_config = GetAttribute("config");
			_rule = GetAttribute("rule");
			_title = GetAttribute("title");
			_log = KxStringUtils.ConvertToBool(GetAttribute("log"), false);
			_progress = KxStringUtils.ConvertToInt(GetAttribute("progress"), 0);
			LoadValues();
		} //GetXmlInfo
		#endregion
		#region private void LoadValues()
		private void LoadValues()
		{
			// Clearing first means a second load rebuilds the set instead of adding to it.
			_values.Clear();

			if (_xmlNode != null)
			{
				// The path is relative to this action's node, so only its own Values children are
				// read.
				XmlNodeList xnl = _xmlNode.SelectNodes("Values/extenderValue");
				foreach (XmlNode nd in xnl)
				{
					WorkflowExternalValueSource wxvs = new WorkflowExternalValueSource(nd, this.ParentWorkflow);
					// When two nodes share a key, the first one wins and the later one is dropped.
					if (! _values.ContainsKey(wxvs.UniqueKey))
					{
						_values.Add(wxvs.UniqueKey, wxvs);
					}
				}
			}

			// The encoded property bag is used only when no explicit values were found.
			// ConvertValues then empties Config, so it is decoded at most once.
			if (!String.IsNullOrEmpty(_config) && this.Values.Count == 0)
			{
				ConvertValues();
			}

			// No extender when objectid does not name an object in the parent workflow.
			object extender = ParentWorkflow.GetObjectByID(_objectId)?.InternalObject;

			if (extender != null)
			{
				Type t = extender.GetType();
				foreach (PropertyInfo pi in t.GetProperties())
				{
					// Properties are skipped if they are read-only, write-only, start with UI or
					// PAGEREND, or are named WorkflowResult or Progress, compared in upper case.
					if (pi.CanWrite && pi.CanRead
						&& !pi.Name.ToUpper().StartsWith("UI")
                        && !pi.Name.ToUpper().StartsWith("PAGEREND")
                        && !pi.Name.ToUpper().Equals("WORKFLOWRESULT")
                        && !pi.Name.ToUpper().Equals("PROGRESS"))
					{
						// A default is added only when the property has no entry for any mode. For
						// example, if only TITLE:LIVE exists, no TITLE:BOTH is created, so
						// GetValueSource("Title", "Test") returns null.
						if (!this._values.ContainsKey(pi.Name.ToUpper() + ":BOTH")
							&& !this._values.ContainsKey(pi.Name.ToUpper() + ":LIVE")
							&& !this._values.ContainsKey(pi.Name.ToUpper() + ":TEST"))
						{
							WorkflowExternalValueSource wxvs = new WorkflowExternalValueSource(this.ParentWorkflow);
							wxvs.ExtenderPropertyName = pi.Name;
							wxvs.Applicability = ApplicabilityMode.Both;
							wxvs.Type = "string";
							// A getter that throws reaches here as TargetInvocationException. It
							// is logged and the entry is still added without a value.
							try
							{
								// A null property value gives an empty value.
								wxvs.Value = Convert.ToString(pi.GetValue(extender, null));
							}
							catch (TargetInvocationException)
							{
								KxLogger.LogActivity(this, "LoadValues", String.Format("Property {0} has not been set from workflow, missing extender property?", pi.Name), "");
							}
							this._values.Add(wxvs.UniqueKey, wxvs);
						}
					}
				}
			}
		} //LoadValues
		#endregion

		#region private void ConvertValues()
		/// <summary>
		/// Config holds base64 text of an XML document whose /configuration/property nodes carry
		/// name and value children. Each property becomes a string entry that applies to Both. The
		/// null XmlResolver keeps external resources from being fetched while the document is
		/// parsed.
		/// </summary>
		private void ConvertValues()
		{
			string cfg = KxBase64.Base64Decode(Config);
			XmlDocument propertyBag = new XmlDocument();
			propertyBag.XmlResolver = null;
			propertyBag.LoadXml(cfg);
			XmlNodeList properties = propertyBag.SelectNodes("/configuration/property");
			foreach (XmlNode property in properties)
			{
				string name = KxXmlUtils.GetNodeValue(property, "name", "");
				string value = KxXmlUtils.GetNodeValue(property, "value", "");

				WorkflowExternalValueSource wxvs = new WorkflowExternalValueSource(this.ParentWorkflow);
				wxvs.ApplicabilityString = "BOTH";
				wxvs.Type = "string";
				wxvs.Value = value;
				wxvs.ExtenderPropertyName = name;
				// SortedList.Add throws if two properties give the same UniqueKey.
				this.Values.Add(wxvs.UniqueKey, wxvs);
			}
			Config = "";
		} //ConvertValues()
		#endregion

		#region public override bool Execute()
		/// <summary>
		/// Always returns false, so the run stops at this step. The state is set to paused before
		/// the handler is called, so the handler sees a paused workflow.
		/// </summary>
		public override bool Execute()
		{
			bool ret = false;

			this._parentWorkflow.CurrentState = Workflow.WorkflowState.wfsPaused;
			this._parentWorkflow.ExternalAction(this);

			return ret;
		} //Execute
		#endregion
		#region public override string ToXml()
		public override string ToXml()
		{
			System.Text.StringBuilder ret = new System.Text.StringBuilder();

            // The text attributes go through SecurityElement.Escape. Progress and log are written
            // with ToString, so log comes out as True or False. Config is not written: the values
            // it produced are written as Values children instead.
            ret.AppendLine(Indent + "<ExternalAction objectid=\"" + SecurityElement.Escape(_objectId) + "\" actionid=\"" + SecurityElement.Escape(_actionID) + "\" rule=\"" + SecurityElement.Escape(_rule) + "\" title=\"" + SecurityElement.Escape(_title) + "\" progress=\"" + this.Progress.ToString() + "\" log=\"" + this.Log.ToString() + "\" >");
            ret.AppendLine(Indent + "    <Values>");
			foreach (WorkflowExternalValueSource wxvs in this.Values.Values)
			{
				ret.AppendLine(Indent + "    " + wxvs.ToXml());
			}
			ret.AppendLine(Indent + "    </Values>");
			ret.AppendLine(Indent + "</ExternalAction>");
			return ret.ToString();
		} //ToXml
		#endregion
		#region public override string ValidateVerbose()
		/// <summary>
		/// Adds one line for each missing attribute. An empty string means the step is valid.
		/// </summary>
		public override string ValidateVerbose()
		{
			string ret = "";

			if (_actionID == "")
			{
				ret += "Extender name must be supplied (use standard extender name)...\r\n";
			}
			if (_objectId == "")
			{
				ret += "Page name name must be supplied...\r\n";
			}
			if (_title == "")
			{
				ret += "Page title must not be blank...\r\n";
			}
			return ret;
		}
        #endregion

        #region public WorkflowExternalValueSource GetValueSource(string PropertyName, string applicability)
        /// <summary>
        /// For "Title" and "test" the key is TITLE:TEST. If that entry is missing, TITLE:BOTH is
        /// tried as the default. If neither exists, the result is null.
        /// </summary>
        public WorkflowExternalValueSource GetValueSource(string PropertyName, string applicability)
		{
			WorkflowExternalValueSource wxvs = null;
			
			string key = PropertyName.ToUpper() + ":" + applicability.ToUpper();
			if (Values.ContainsKey(key))
			{
				wxvs = (WorkflowExternalValueSource) Values[key];
			}

			//	if it does not exist in the external values then look for the 'both' reference
			//	this is to allow for a default value. if you have separate values for test and live then Both will not exist
			if (wxvs == null)
			{
				if (Values.ContainsKey(PropertyName.ToUpper() + ":BOTH"))
				{
					wxvs = (WorkflowExternalValueSource) Values[PropertyName.ToUpper() + ":BOTH"];
				}
			}
			return wxvs;
		} //GetValueSource
		#endregion

        #region public bool IsApplicable(WorkflowExternalValueSource exsrc)
        /// <summary>
        /// A Both entry applies only when no entry exists for the current mode.
        /// </summary>
        public bool IsApplicable(WorkflowExternalValueSource exsrc)
		{
			bool ret = false;
			// && binds tighter than ||, so this is true for a Test entry in test mode or a Live
			// entry otherwise. With TestMode on and both TITLE:BOTH and TITLE:TEST present, only
			// the Test entry applies. A Live entry never applies in test mode.
			if (this.ParentWorkflow.TestMode && exsrc.Applicability == ApplicabilityMode.Test
				|| !this.ParentWorkflow.TestMode && exsrc.Applicability == ApplicabilityMode.Live)
			{
				ret = true; 
			}			
			else if (exsrc.Applicability == ApplicabilityMode.Both)
			{
				if (this.ParentWorkflow.TestMode)
				{
					ret = ! this.Values.ContainsKey(exsrc.ExtenderPropertyName.ToUpper() + ":TEST");
				}
				else
				{
					ret = ! this.Values.ContainsKey(exsrc.ExtenderPropertyName.ToUpper() + ":LIVE");
				}
			}

			return ret;
		}
        #endregion
	}
	#endregion
}
