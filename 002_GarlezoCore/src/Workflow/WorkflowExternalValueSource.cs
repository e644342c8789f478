#region using
using System;
using System.Xml;
#endregion

namespace Garlezo.Core.Workflow
{
	/// <summary>
	/// Whether an extender value applies in test mode, in live mode or in both.
	/// </summary>
	public enum ApplicabilityMode
	{
		Both,
		Live,
		Test
	}

	#region public class WorkflowExternalValueSource : WorkflowItem
	/// <summary>
	/// A value handed to an external step's extender:
	/// &lt;extenderValue property="Title" applicability="BOTH" type="string" value="text" /&gt;.
	/// </summary>
	public class WorkflowExternalValueSource : WorkflowItem
	{
		#region constructors
		public WorkflowExternalValueSource(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}

		public WorkflowExternalValueSource(Workflow parentWorkflow) : base(null, parentWorkflow)
		{
		}
		#endregion

		public string ExtenderPropertyName { get; set; }

		public ApplicabilityMode Applicability { get; set; }

		public string Type { get; set; }

		public string Value { get; set; }

		#region public string ApplicabilityString
		/// <summary>
		/// BOTH, LIVE or TEST; anything else is read as BOTH.
		/// </summary>
		public string ApplicabilityString
		{
			get { return Applicability.ToString().ToUpper(); }
			set
			{
				ApplicabilityMode mode;
				Applicability = Enum.TryParse(value, true, out mode) ? mode : ApplicabilityMode.Both;
			}
		}
		#endregion

		/// <summary>
		/// "PROPERTY:APPLICABILITY" in upper case, e.g. "TITLE:BOTH".
		/// </summary>
		public string UniqueKey
		{
			get { return (ExtenderPropertyName + ":" + ApplicabilityString).ToUpper(); }
		}

		#region protected override void GetXmlInfo()
		protected override void GetXmlInfo()
		{
			base.GetXmlInfo();
			ExtenderPropertyName = GetAttribute("property");
			ApplicabilityString = GetAttribute("applicability");
			Type = GetAttribute("type");
			Value = GetAttribute("value");
		}
		#endregion

		#region public override string ToXml()
		public override string ToXml()
		{
			XmlElement element = new XmlDocument().CreateElement("extenderValue");
			element.SetAttribute("property", ExtenderPropertyName);
			element.SetAttribute("applicability", ApplicabilityString);
			element.SetAttribute("type", Type);
			element.SetAttribute("value", Value);
			return Indent + element.OuterXml;
		}
		#endregion
	}
	#endregion
}
