namespace Garlezo.Core.Database
{
    /// <summary>
    /// A named set of connection settings. ConnectionString is kept in _encryptedConnectionString
    /// through EncryptConnectionString and read back through DecryptConnectionString; the base
    /// class keeps it as given, subclasses such as DelphiConnection decrypt it.
    /// </summary>
    public class Connection
    {
        protected string _encryptedConnectionString = null;

        public string Name { get; set; }

        public string ConnectionString
        {
            get { return DecryptConnectionString(); }
            set { EncryptConnectionString(value); }
        }

        public bool HasConnectionString
        {
            get { return !string.IsNullOrEmpty(ConnectionString); }
        }

        public string WebConnectionString { get; set; }

        public bool HasWebConnectionString
        {
            get { return !string.IsNullOrEmpty(WebConnectionString); }
        }

        public string EncryptedConnectionString
        {
            get { return _encryptedConnectionString; }
            set { _encryptedConnectionString = value; }
        }

        public bool IsDefault { get; set; }

        public int CommandTimeout { get; set; }

        protected virtual string DecryptConnectionString()
        {
            return _encryptedConnectionString;
        }

        protected virtual void EncryptConnectionString(string value)
        {
            _encryptedConnectionString = value;
        }
    }
}
