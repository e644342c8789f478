using System;

namespace Garlezo.Core.Base
{
    /// <summary>
    /// Base of the business classes that KxData audits: a class with audit text gets a row in the
    /// audit log under its own name and identifier.
    /// </summary>
    [Serializable]
    public abstract class KxBaseClass
    {
        private string auditDetails = "";
        public string AuditDetails
        {
            get { return auditDetails; }
            set { auditDetails = value; }
        }

        /// <summary>
        /// The identifier the audit row is written under.
        /// </summary>
        public abstract string GetId();
    }
}
