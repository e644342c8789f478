#region using
using System.Xml;
#endregion


namespace Garlezo.Core.Workflow
{
	#region public class WorkflowNullAction : WorkflowAction
	/// <summary>
	/// An action that inherits all behaviour from WorkflowAction and adds none of its own.
	/// </summary>
	public class WorkflowNullAction : WorkflowAction
	{
		#region public WorkflowNullAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowNullAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion
	}
	#endregion
}
