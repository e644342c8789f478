/*
 * Defines a workflow step that writes a value into an object of its parent workflow. The value
 * comes from the step's ValueSource child. When a property name is given, that property is set
 * through reflection; when it is not, the whole object is replaced. With safe set, a thrown error
 * is logged but still counts as success, so the run goes on.
 */
#region using
using System;
using System.Xml;
using System.Collections.Generic;
using Garlezo.Core.Utility;
using Garlezo.Core.Exceptions;
using Garlezo.Core.Reflection;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public class WorkflowSetPropertyAction : WorkflowAction
	public class WorkflowSetPropertyAction : WorkflowAction
	{
		#region protected string _objectID
		protected string _objectID = string.Empty;
		public string ObjectID
		{
			get{return _objectID;}
			set{_objectID = value;}
		}
		#endregion
        #region protected string _property
        protected string _property = string.Empty;
		public string Property
		{
			get{return _property;}
			set{_property = value;}
		}
		#endregion
        #region protected bool _safe
        protected bool _safe = false;
		public bool Safe
		{
			get{return _safe;}
			set{_safe = value;}
		}
		#endregion
        #region protected WorkflowValueSource _value
        protected WorkflowValueSource _value = null;
		public WorkflowValueSource Value
		{
			get{return _value;}
			set{_value = value;}
		}
		#endregion
		#region public WorkflowSetPropertyAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowSetPropertyAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion
		#region protected override void GetXmlInfo()
		protected override void GetXmlInfo()
		{	
			base.GetXmlInfo();
			_objectID = GetAttribute("objectid");
			_property = GetAttribute("property");
            // Any casing of "true" turns on safe, and any other text leaves it off.
            _safe = GetAttribute("safe").ToUpper() == "TRUE";
            LoadValueSource();
        }
		#endregion
        #region  protected void LoadValueSource()
        protected void LoadValueSource()
        {
            // If several ValueSource children exist, the last one is used.
            foreach (XmlNode n in _xmlNode.ChildNodes)
            {
                if (n.Name == "ValueSource")
                {
                    _value = new WorkflowValueSource(n, _parentWorkflow);
                }
            }

        }
        #endregion
		#region public override bool Execute()
		/// <summary>
		/// Returns false without an exception when there is no value, no object ID or no such
		/// object, and safe does not change those cases. Otherwise the result of
		/// KxReflection.SetProperty is returned. Only exceptions are logged and turned into success
		/// by safe.
		/// </summary>
		public override bool Execute()
		{
			bool ret = false;

			try
			{
				if (_value != null && _objectID != string.Empty)
				{
					WorkflowObject wfObject = _parentWorkflow.GetObjectByID(_objectID);

					if (wfObject != null)
					{
						if (!String.IsNullOrEmpty(_property))
						{
							ret = KxReflection.SetProperty(wfObject.InternalObject, _property, _value.GetValue());
						}
						else
						{
							//	as there is no property then the whole object should be set to the returned value
							try
							{
								// Rethrown so the outer handler logs the error and applies safe.
								wfObject.InternalObject = _value.GetValue();
								ret = true;
							}
							catch
							{
								ret = false;
								throw;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KxLogger.LogActivity(this, "Execute", ex.Message, _objectID);
                if (_safe)
                {
                    ret = true;
                }
			}
			return ret;
		}
		#endregion
		#region public override string ToXml()
		public override string ToXml()
		{
			System.Text.StringBuilder ret = new System.Text.StringBuilder();

			// _value must be set, or AsXml throws. Safe is written as True or False, which reads
			// back correctly through the ToUpper check.
			ret.AppendLine(Indent + "<SetProperty objectid=\"" + _objectID + "\" property=\"" + _property + "\" safe=\"" + _safe.ToString() + "\">");
			ret.AppendLine(Indent + _value.AsXml);
			ret.AppendLine(Indent + "</SetProperty>");
			return ret.ToString();
		}
		#endregion
		#region public override string ValidateVerbose()
		public override string ValidateVerbose()
		{
			string ret = "";

			if (_parentWorkflow != null)
			{
				if (_parentWorkflow.GetObjectByID(_objectID) == null)
				{
					ret += "Invalid Object name, this object does not exist in this workflow\r\n";
				}

			}
			if (_property == "")
			{
				ret += "Property cannot be blank...\r\n";
			}
			// Needs _value to be set.
			string valret = _value.ValidateVerbose();
			if (valret != "")
			{
				ret += valret;
			}
			return ret;
		}
		#endregion
        #region public override void AddWorkflowItems(ref List<WorkflowItem> list)
        public override void AddWorkflowItems(ref List<WorkflowItem> list)
        {
            base.AddWorkflowItems(ref list);
            _value.AddWorkflowItems(ref list);
        }
        #endregion
		#region public override string ToString()
		public override string ToString()
		{
			if (	_objectID == "" ||
				_property == "")
			{
				return " Undefined";
			}
			else
			{
				return "Workflow Object: " + ObjectID + ", Property: " + Property;
			}
		}
		#endregion
	}
	#endregion
}
