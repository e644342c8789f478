/*
 * Defines a workflow step that evaluates its ValueSource child and stores the result as the parent
 * workflow's ReturnValue. It always succeeds, so the run continues. WorkflowManager.ExecuteRule
 * reads that ReturnValue after running a rule, so this step is how a rule workflow returns its
 * result.
 */
#region using
using System.Xml;
using System.Collections.Generic;
using Garlezo.Core.Utility;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public class WorkflowSetReturnValueAction : WorkflowAction
	public class WorkflowSetReturnValueAction : WorkflowAction
	{
		#region public WorkflowValueSource ReturnValue
		private WorkflowValueSource _returnValue = null;
        public WorkflowValueSource ReturnValue
		{
			get
			{
				// Creates an empty value source on first read, so callers never see null.
				if(_returnValue == null)
				{
					_returnValue = new WorkflowValueSource(null,null);
				}
				return _returnValue;
			}
			set
			{
				_returnValue = value;
			}
		}
		#endregion
		#region public WorkflowSetReturnValueAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowSetReturnValueAction(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion
		#region protected override void GetXmlInfo()
		protected override void GetXmlInfo()
		{	
			base.GetXmlInfo();
			XmlNodeList nodeList = _xmlNode.ChildNodes;
			// If several ValueSource children exist the last one wins. With none, the getter
			// supplies an empty source.
			foreach(XmlNode valueSourceNode in nodeList)
			{
				if(valueSourceNode.Name == "ValueSource") 
					this._returnValue = new WorkflowValueSource(valueSourceNode, _parentWorkflow);
			}
		}
		#endregion
		#region public override bool Execute()
		public override bool Execute()
		{
			// The value is evaluated when the step runs, not when it is loaded, so it reflects the
			// workflow's state at that moment.
			_parentWorkflow.ReturnValue = ReturnValue.GetValue();

            return true;
		}
		#endregion
		#region public override string ToXml()
		public override string ToXml()
		{
			System.Text.StringBuilder ret = new System.Text.StringBuilder();

			ret.AppendLine(Indent + "<ReturnValue >");
			ret.AppendLine(Indent + Indent + ReturnValue.AsXml);
			ret.AppendLine(Indent + "</ReturnValue>");
			return ret.ToString();
		}
		#endregion
		#region public override string ValidateVerbose()
		public override string ValidateVerbose()
		{
			return this.ReturnValue.ValidateVerbose();
		}
		#endregion
        #region public override void AddWorkflowItems(ref List<WorkflowItem> list)
        public override void AddWorkflowItems(ref List<WorkflowItem> list)
        {
            base.AddWorkflowItems(ref list);
            ReturnValue.AddWorkflowItems(ref list);
        }
        #endregion
	}
	#endregion
}
