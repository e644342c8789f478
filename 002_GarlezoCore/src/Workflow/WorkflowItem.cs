#region using
using System;
using System.Xml;
using System.Collections.Generic;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public abstract class WorkflowItem
	/// <summary>
	/// One element of a workflow definition: an object, a step or a value source. The constructor
	/// reads the element through GetXmlInfo; a null element leaves the item blank.
	/// </summary>
	[Serializable]
	public abstract class WorkflowItem
	{
		protected const string _IDATTRIBUTENAME = "id";
		protected XmlNode _xmlNode;
		protected Workflow _parentWorkflow;

		#region public WorkflowItem(XmlNode xmlNode, Workflow parentWorkflow)
		public WorkflowItem(XmlNode xmlNode, Workflow parentWorkflow)
		{
			_xmlNode = xmlNode;
			_parentWorkflow = parentWorkflow;
			if (_xmlNode != null)
			{
				GetXmlInfo();
			}
		}
		#endregion

		public Workflow ParentWorkflow
		{
			get{return _parentWorkflow;}
		}

		#region public string ItemID
		private string _itemID = string.Empty;
		public string ItemID
		{
			get{return _itemID;}
			set{_itemID = value;}
		}
		#endregion

		/// <summary>
		/// The indent written before each element by ToXml.
		/// </summary>
		public string Indent
		{
			get{return "    ";}
		}

		#region protected virtual void GetXmlInfo()
		protected virtual void GetXmlInfo()
		{
			_itemID = GetAttribute(_IDATTRIBUTENAME);
		}
		#endregion
		#region public string GetAttribute(string name)
		/// <summary>
		/// The attribute's value, or "" when the element has no such attribute.
		/// </summary>
		public string GetAttribute(string name)
		{
			XmlAttribute attribute = (_xmlNode == null || _xmlNode.Attributes == null) ? null : _xmlNode.Attributes[name];
			return attribute == null ? string.Empty : attribute.Value;
		}
		#endregion

		#region public virtual string ToXml()
		/// <summary>
		/// The element as it was read; items with settings of their own write them instead.
		/// </summary>
		public virtual string ToXml()
		{
			return Indent + (_xmlNode == null ? string.Empty : _xmlNode.OuterXml);
		}
		#endregion
		#region public virtual string ValidateVerbose()
		/// <summary>
		/// The problems found in the item, one a line; "" when there are none. An item with no
		/// settings of its own has none.
		/// </summary>
		public virtual string ValidateVerbose()
		{
			return string.Empty;
		}
		#endregion
		#region public virtual void AddWorkflowItems(ref List<WorkflowItem> list)
		/// <summary>
		/// Adds this item, and the items it holds, to the list.
		/// </summary>
		public virtual void AddWorkflowItems(ref List<WorkflowItem> list)
		{
			list.Add(this);
		}
		#endregion
	}
	#endregion
}
