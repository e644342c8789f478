namespace Garlezo.Core.Database
{
    /// <summary>
    /// Decrypts the connection strings of a Garlezo.Connections.xml file. The caller registers its
    /// implementation with ServiceLocator.RegisterService&lt;IDelphiDecrypter&gt;.
    /// </summary>
    public interface IDelphiDecrypter
    {
        string DecryptString(string value);
    }
}
