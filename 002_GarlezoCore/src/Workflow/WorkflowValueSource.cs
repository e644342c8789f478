/*
 * Reads a value-source element's attributes once, at construction. Each GetValue call then
 * resolves them: a literal's text, an object in the parent workflow or one of its public instance
 * properties, or the result of running a named rule through the workflow's manager. AsXml writes
 * back only the attributes that the type uses. ValidateVerbose reports at most one problem.
 */
#region using
using System;
using System.Xml;
using System.Reflection;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public class WorkflowValueSource : WorkflowItem
	/// <summary>
	/// Where a step gets a value from, by its type attribute:
	/// &lt;ValueSource type="literal" value="text" /&gt;,
	/// &lt;ValueSource type="object" objectid="id" property="Name" /&gt; (the object itself when
	/// property is left out), or &lt;ValueSource type="rule" rule="RuleId" /&gt;, the value that
	/// rule's ReturnValue step sets.
	/// </summary>
	public class WorkflowValueSource : WorkflowItem
	{
		private string _type = string.Empty;
		private string _value = string.Empty;
		private string _objectID = string.Empty;
		private string _property = string.Empty;
		private string _rule = string.Empty;

		#region public WorkflowValueSource(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowValueSource(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion

		#region protected override void GetXmlInfo()
		protected override void GetXmlInfo()
		{
			base.GetXmlInfo();
			// Lower-cased so that "Literal" or "OBJECT" match the switches below; AsXml then
			// writes the type back in lower case.
			_type = GetAttribute("type").ToLower();
			_value = GetAttribute("value");
			_objectID = GetAttribute("objectid");
			_property = GetAttribute("property");
			_rule = GetAttribute("rule");
		}
		#endregion

		#region public object GetValue()
		/// <summary>
		/// Throws when the source names an object or property that does not exist, or is of an
		/// unknown type.
		/// </summary>
		public object GetValue()
		{
			switch (_type)
			{
				case "literal":
					return _value;
				case "object":
					object o = _parentWorkflow.GetObjectByID(_objectID).InternalObject;
					if (String.IsNullOrEmpty(_property))
					{
						return o;
					}
					// The name is matched case-insensitively, so property="name" reads Name. A
					// name with no public instance property gets null from GetProperty, and
					// calling GetValue on that null throws NullReferenceException.
					return o.GetType().GetProperty(_property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(o, null);
				case "rule":
					return _parentWorkflow.Manager.ExecuteRule(_rule, _parentWorkflow);
				default:
					throw new InvalidOperationException("Unknown value source type: " + _type);
			}
		}
		#endregion

		#region public string AsXml
		public string AsXml
		{
			get
			{
				XmlElement element = new XmlDocument().CreateElement("ValueSource");
				element.SetAttribute("type", _type);
				// An unknown or empty type writes only the type attribute, so value, objectid and
				// rule are all left out.
				switch (_type)
				{
					case "literal":
						element.SetAttribute("value", _value);
						break;
					case "object":
						element.SetAttribute("objectid", _objectID);
						if (!String.IsNullOrEmpty(_property))
						{
							element.SetAttribute("property", _property);
						}
						break;
					case "rule":
						element.SetAttribute("rule", _rule);
						break;
				}
				return element.OuterXml;
			}
		}
		#endregion

		#region public override string ToXml()
		public override string ToXml()
		{
			return Indent + AsXml;
		}
		#endregion

		#region public override string ValidateVerbose()
		public override string ValidateVerbose()
		{
			string ret = "";

			// The checks are chained, so at most one line comes back. A rule source is checked
			// only for having a name, not for whether that rule exists, and a literal source
			// always passes.
			if (_type == "object" && (_parentWorkflow == null || _parentWorkflow.GetObjectByID(_objectID) == null))
			{
				ret += "Value source object " + _objectID + " does not exist in this workflow\r\n";
			}
			else if (_type == "rule" && _rule == "")
			{
				ret += "Value source rule name must be supplied...\r\n";
			}
			else if (_type != "literal" && _type != "object" && _type != "rule")
			{
				ret += "Value source type must be literal, object or rule...\r\n";
			}
			return ret;
		}
		#endregion
	}
	#endregion
}
