#region using
using System.Xml;
#endregion


namespace Garlezo.Core.Workflow
{
	#region public class WorkflowAction : WorkflowItem
	/// <summary>
	/// A step of a workflow. Execute returns false to stop the run at this step.
	/// </summary>
	public class WorkflowAction : WorkflowItem
	{
		public WorkflowAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}

		/// <summary>
		/// A step with nothing to do succeeds, so the run goes on.
		/// </summary>
		public virtual bool Execute()
		{
			return true;
		}
	}
	#endregion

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
