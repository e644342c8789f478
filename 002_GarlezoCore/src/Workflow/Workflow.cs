#region using
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using Garlezo.Core.Exceptions;
#endregion

namespace Garlezo.Core.Workflow
{
	/// <summary>
	/// Handles a workflow's external step: the run is paused, and the handler shows the step's
	/// extender and resumes the workflow when it is done.
	/// </summary>
	public delegate void ExternalAction(Workflow sender, WorkflowExternalAction action);

	#region public class Workflow
	/// <summary>
	/// A running instance of a KxWorkflow definition: its WorkflowObject elements, and its steps
	/// (SetProperty, ReturnValue, ExternalAction, NullAction) run in document order from where the
	/// instance stands.
	/// </summary>
	[Serializable]
	public class Workflow
	{
		public enum WorkflowState
		{
			wfsReady,
			wfsRunning,
			wfsPaused,
			wfsComplete
		}

		private readonly WorkflowManager _manager;
		private readonly Workflow _parent;
		private readonly List<WorkflowObject> _objects = new List<WorkflowObject>();
		private readonly List<WorkflowAction> _actions = new List<WorkflowAction>();
		/// <summary>
		/// The index of the next step to run.
		/// </summary>
		private int _position = 0;

		public event EventHandler OnComplete;
		public event ExternalAction OnExternalAction;

		#region public Workflow(XmlNode xmlNode, WorkflowManager manager, Workflow parent)
		/// <summary>
		/// Objects are read before the steps, because an external step reads its extender object
		/// as it loads. An element of another name makes the definition invalid.
		/// </summary>
		public Workflow(XmlNode xmlNode, WorkflowManager manager, Workflow parent)
		{
			_manager = manager;
			_parent = parent;
			ItemID = xmlNode.Attributes["id"].Value;
			TestMode = parent != null && parent.TestMode;

			foreach (XmlNode node in xmlNode.SelectNodes("WorkflowObject"))
			{
				_objects.Add(new WorkflowObject(node, this));
			}
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element && node.Name != "WorkflowObject")
				{
					_actions.Add(CreateAction(node));
				}
			}
		}
		#endregion

		public string ItemID { get; private set; }

		public Guid Identifier { get; internal set; } = Guid.NewGuid();

		public object ReturnValue { get; set; }

		public WorkflowState CurrentState { get; set; }

		public bool TestMode { get; set; }

		public DateTime LastAccessed { get; set; } = DateTime.Now;

		public bool Terminated { get; set; }

		public bool Expired { get; set; }

		public Guid KeyObjectIdentifier { get; set; }

		public bool LoggededInState { get; set; }

		internal WorkflowManager Manager
		{
			get { return _manager; }
		}

		#region private WorkflowAction CreateAction(XmlNode node)
		private WorkflowAction CreateAction(XmlNode node)
		{
			switch (node.Name)
			{
				case "SetProperty":
					return new WorkflowSetPropertyAction(node, this);
				case "ReturnValue":
					return new WorkflowSetReturnValueAction(node, this);
				case "ExternalAction":
					return new WorkflowExternalAction(node, this);
				case "NullAction":
					return new WorkflowNullAction(node, this);
				default:
					throw new XmlException("Unknown workflow element: " + node.Name);
			}
		}
		#endregion

		#region public bool Execute()
		/// <summary>
		/// Runs the steps from where the instance stands. A step that returns false, or throws
		/// (logged), stops the run and false is returned: an external step pauses, and the next
		/// Execute goes on after it; any other step is tried again. Completing the last step raises
		/// OnComplete.
		/// </summary>
		public bool Execute()
		{
			LastAccessed = DateTime.Now;
			CurrentState = WorkflowState.wfsRunning;

			while (_position < _actions.Count)
			{
				WorkflowAction action = _actions[_position];
				_position++;
				bool done;
				try
				{
					done = action.Execute();
				}
				catch (Exception e)
				{
					KxLogger.LogActivity(this, "Execute", e.Message, action.ItemID);
					done = false;
				}
				if (!done)
				{
					if (!(action is WorkflowExternalAction))
					{
						_position--;
						CurrentState = WorkflowState.wfsReady;
					}
					return false;
				}
			}

			CurrentState = WorkflowState.wfsComplete;
			if (OnComplete != null)
			{
				OnComplete(this, EventArgs.Empty);
			}
			return true;
		}
		#endregion
		#region public bool Execute(string overrideStart)
		/// <summary>
		/// Runs from the step with that id; false when there is none.
		/// </summary>
		public bool Execute(string overrideStart)
		{
			int start = _actions.FindIndex(a => string.Equals(a.ItemID, overrideStart, StringComparison.OrdinalIgnoreCase));
			if (start < 0)
			{
				return false;
			}
			_position = start;
			return Execute();
		}
		#endregion

		#region public void Reset()
		/// <summary>
		/// Rewinds the instance to its first step and builds its objects again.
		/// </summary>
		public void Reset()
		{
			_position = 0;
			ReturnValue = null;
			CurrentState = WorkflowState.wfsReady;
			foreach (WorkflowObject o in _objects)
			{
				o.ResetObject();
			}
		}
		#endregion

		#region public void ExternalAction(WorkflowExternalAction action)
		public void ExternalAction(WorkflowExternalAction action)
		{
			if (OnExternalAction != null)
			{
				OnExternalAction(this, action);
			}
		}
		#endregion

		#region public WorkflowObject GetObjectByID(string id)
		/// <summary>
		/// The object with that id in this workflow, else in the workflow that started it; null
		/// when there is none.
		/// </summary>
		public WorkflowObject GetObjectByID(string id)
		{
			WorkflowObject o = _objects.Find(w => string.Equals(w.ItemID, id, StringComparison.OrdinalIgnoreCase));
			if (o == null && _parent != null)
			{
				o = _parent.GetObjectByID(id);
			}
			return o;
		}
		#endregion

		#region public string ToXml()
		/// <summary>
		/// The definition as a KxWorkflow document: its objects' and steps' own ToXml, in order.
		/// </summary>
		public string ToXml()
		{
			StringBuilder ret = new StringBuilder();
			XmlElement root = new XmlDocument().CreateElement("KxWorkflow");
			root.SetAttribute("id", ItemID);
			ret.AppendLine(root.OuterXml.Replace(" />", ">"));
			foreach (WorkflowObject o in _objects)
			{
				ret.AppendLine(o.ToXml());
			}
			foreach (WorkflowAction a in _actions)
			{
				ret.AppendLine(a.ToXml());
			}
			ret.AppendLine("</KxWorkflow>");
			return ret.ToString();
		}
		#endregion

		#region public string ValidateVerbose()
		/// <summary>
		/// The problems found in the objects and steps, one a line; "" when there are none.
		/// </summary>
		public string ValidateVerbose()
		{
			StringBuilder ret = new StringBuilder();
			foreach (WorkflowObject o in _objects)
			{
				ret.Append(o.ValidateVerbose());
			}
			foreach (WorkflowAction a in _actions)
			{
				ret.Append(a.ValidateVerbose());
			}
			return ret.ToString();
		}
		#endregion
	}
	#endregion
}
