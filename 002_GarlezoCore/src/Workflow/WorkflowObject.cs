/*
 * Describes an object used by a workflow: an assembly and class name, or "base" for a simple value
 * type. Its instance is created lazily on the first read of InternalObject. Constructor arguments
 * come from the ValueSource children and are evaluated at the moment of creation. Assembly file
 * names resolve against the WorkflowObjectPath configuration, or else this library's own
 * directory, and an empty name means the running process's executable. ResetObject discards the
 * instance and builds a new one, evaluating the arguments again.
 */
#region using
using System;
using System.Xml;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using Garlezo.Core.Utility;
using Garlezo.Core.Configuration;
using Garlezo.Core.Exceptions;
#endregion

namespace Garlezo.Core.Workflow
{
	#region public class WorkflowObject : WorkflowItem
	[Serializable]
	public class WorkflowObject : WorkflowItem
	{
		#region private variables
		private const string _ASSEMBLYATTRIBUTENAME = "assembly";
		private const string _CLASSATTRIBUTENAME = "class";
		private System.Type _type;
		private string _assembly = string.Empty;
		private string _className = string.Empty;
		/// <summary>
		/// Kept in document order and passed by position to the constructor.
		/// </summary>
		protected List<WorkflowValueSource> _parameters = new List<WorkflowValueSource>();
		#endregion
		#region public WorkflowObject(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		public WorkflowObject(XmlNode xmlNode, Workflow parentWorkflow) : base(xmlNode, parentWorkflow)
		{
		}
		#endregion

		#region public string AssemblyFile
		public string AssemblyFile
		{
			get
			{
				return _assembly;
			}
			set
			{
				_assembly = value;
			}
		}
		#endregion
		#region public string ClassName
		public string ClassName
		{
			get
			{
				return _className;
			}
			set
			{
				_className = value;
			}
		}
		#endregion
		#region public System.Type InternalObjectType
		public System.Type InternalObjectType
		{
			get
			{
				return GetInternalObjectType();
			}
		}
		#endregion

		#region public object InternalObject
		private object _internalObject = null;
		
		/// <summary>
		/// The getter retries LoadObject while the field is null, so for an abstract class, which
		/// is never instantiated, every read tries again and returns null. The setter lets a
		/// workflow action replace the whole object.
		/// </summary>
		public object InternalObject
		{
			get
			{
				if (_internalObject == null)
				{
					LoadObject();
				}
				return _internalObject;
			}
			set
			{
				_internalObject = value;
			}
		}
		#endregion
		#region public bool IsExtender
		public bool IsExtender
		{
			get
			{
                try
                {
                    // True when the instance's type namespace contains WorkflowExtenders. Any
                    // failure, such as a null instance or a type with no namespace, is logged and
                    // gives false.
                    return InternalObject.GetType().Namespace.Contains("WorkflowExtenders");
                }
                catch (Exception ex)
                {
                    KxLogger.LogActivity(this, "IsExtender", ex.Message, _assembly + " " + _className);
                    return false;
                }
			}
		}
		#endregion
		#region public List<WorkflowValueSource> Parameters
		public List<WorkflowValueSource> Parameters
		{
			get
			{
                return _parameters;
			}
			set
			{
                _parameters = value;
			}
		}
		#endregion

		#region protected override void GetXmlInfo()
		/// <summary>
		/// Does not call base.GetXmlInfo and sets ItemID itself from the id attribute.
		/// LoadParameters runs after the attributes are read.
		/// </summary>
		protected override void GetXmlInfo()
		{	
			_assembly = GetAttribute(_ASSEMBLYATTRIBUTENAME);
			_className = GetAttribute(_CLASSATTRIBUTENAME);
			this.ItemID = GetAttribute(_IDATTRIBUTENAME);
			LoadParameters();
		}
		#endregion
		#region private void LoadParameters()
		private void LoadParameters()
		{
			_parameters.Clear();
			
			// Only direct children named ValueSource count; all other children are ignored.
			foreach(XmlNode node in _xmlNode.ChildNodes)
			{
				if (node.Name == "ValueSource")
				{
					_parameters.Add(new WorkflowValueSource(node, _parentWorkflow));
				}
			}
		}
		#endregion
		#region private string GetValidAssembly(string sAssem)
		/// <summary>
		/// Example: with no WorkflowObjectPath and "Ext.dll", the result is Ext.dll inside the
		/// directory of this library's assembly. If the name is already rooted, Path.Combine
		/// returns it unchanged. An empty name gives the process name plus .exe, without a
		/// directory.
		/// </summary>
		private string GetValidAssembly(string sAssem)
		{
			string ret;

			if (0 == sAssem.Length)
			{
				//	assembly attribute was missing so use the executable assembly
				Process thisProc = System.Diagnostics.Process.GetCurrentProcess();
				ret = thisProc.ProcessName + ".exe";
			}
			else
			{
                string path = KxDbConfiguration.GetConfiguration("WorkflowObjectPath");
                if (string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.GetDirectoryName(Assembly.GetAssembly(this.GetType()).Location);
                }
				ret = System.IO.Path.Combine(path, sAssem);
            }
			return ret;
		}
		#endregion
		#region private void LoadObject()
		private void LoadObject()
		{
			// Base objects ignore the assembly and the parameters.
			if (_assembly == "base")
			{
				//i.e. work with base system types
				_internalObject = CreateBaseObject();
				_type = _internalObject.GetType();
			}
			else
			{
				Assembly a = Assembly.LoadFrom(GetValidAssembly(_assembly));
				// Assembly.GetType needs the namespace-qualified class name.
				_type = a.GetType(_className);

                if (!_type.IsAbstract)
				{
                    // The parameters are evaluated now. Activator then picks the constructor whose
                    // parameter types fit the values obtained.
                    if (_parameters.Count > 0)
					{
                        _internalObject = System.Activator.CreateInstance(_type, GetParameters());
					}
					else
					{
                        _internalObject = System.Activator.CreateInstance(_type);
					}
				}
			}

		}
		#endregion

		#region private System.Type GetInternalObjectType()
		/// <summary>
		/// Returns the type without creating an instance, except for "base", where it creates and
		/// keeps the default value.
		/// </summary>
		private System.Type GetInternalObjectType()
		{
			Type t;

			if (_assembly == "base")
			{
				if (_internalObject == null)
				{
					_internalObject = CreateBaseObject();
				}
				t = _internalObject.GetType();
			}
			else
			{
				Assembly a = Assembly.LoadFrom(GetValidAssembly(_assembly));
				t = a.GetType(_className);
			}
			return t;
		}
		#endregion
		#region public void ResetObject()
		public void ResetObject()
		{
			_internalObject = null;
			LoadObject();
		}
		#endregion

		#region private object[] GetParameters()
		private object[] GetParameters()
		{
			object[] ret = new object[_parameters.Count];
			for(int i=0; i<_parameters.Count; i++)
			{
				WorkflowValueSource p = _parameters[i];
				ret[i] = p.GetValue();
			}
			return ret;
		}
		#endregion
		#region private object CreateBaseObject()
		/// <summary>
		/// Matching is case-sensitive. "int" and "integer" give 0, "datetime" gives DateTime's
		/// default value and "bool" gives false. Anything else, including "string", gives a
		/// one-space string.
		/// </summary>
		private object CreateBaseObject()
		{
			object ret = null;

			switch (_className)
			{
				case "int":
				case "integer":
					ret = 0;
					break;
				case "datetime":
					ret = new DateTime();
					break;
				case "bool":
					ret = false;
					break;
				default:
					ret = new String(' ', 1);
					break;
			}
			return ret;
		}
		#endregion
		#region protected bool SetBaseObjectValue(object value)
		/// <summary>
		/// Converts the value to the current type: text for String, and a parse of the text for
		/// Int32 or DateTime when the value is not already of that type. For example, "42" on an
		/// Int32 object stores 42. A parse failure is logged, false is returned and the object
		/// stays as it was.
		/// </summary>
		protected bool SetBaseObjectValue(object value)
		{
			bool ret = false;

			try
			{
				switch (this.InternalObject.GetType().ToString())
				{
					case "System.String":
						_internalObject = value.ToString();
						break;
					case "System.Int32":
						if (value is Int32)
						{
							_internalObject = value;
						}
						else
						{
							_internalObject = Int32.Parse(value.ToString());
						}
						break;
					case "System.DateTime":
						if (value is DateTime)
						{
							_internalObject = value;
						}
						else
						{
							_internalObject = KxDateTime.Parse(value.ToString());
						}
						break;
				}
				ret = true;
			}
			catch (Exception ex)
			{
				KxLogger.LogActivity(this, "SetBaseObjectValue", ex.Message, "");
			}
			return ret;
		}
		#endregion

		#region public override string ToXml()
		public override string ToXml()
		{
			// The attribute values are written without escaping.
			string ret = Indent + "<WorkflowObject " + _IDATTRIBUTENAME + "=\"" + this.ItemID + "\" assembly=\"" + _assembly + "\" class=\"" + _className + "\">";
			foreach (WorkflowValueSource p in _parameters)
			{
				ret += p.AsXml;
			}
			return ret + "</WorkflowObject>";
		}
		#endregion
		#region public override string ToString()
		public override string ToString()
		{
			return this.ItemID;
		}
		#endregion
		#region public override string ValidateVerbose()
		/// <summary>
		/// Reading InternalObject creates the instance, so validation loads the assembly and runs
		/// the constructor. A null instance gets the invalid-object message, and any exception gets
		/// its own message.
		/// </summary>
		public override string ValidateVerbose()
		{
			string ret = "";

			try
			{
				Object o = this.InternalObject;

				if (o == null)
				{
					ret = ret + "Object is invalid, either assembly: " + _assembly + ", or class name: " + _className + " is invalid";
				}
			}
			catch (Exception ex)
			{
				ret = ret + "Object is invalid, reason: " + ex.Message;
			}
			return ret;
		}
		#endregion
	}
	#endregion
}
