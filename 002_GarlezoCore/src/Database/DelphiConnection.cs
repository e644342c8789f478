/*
 * Connection whose stored string is decrypted on demand by an IDelphiDecrypter from the service
 * locator, with the result cached.
 */
using Garlezo.Core.ServiceLocator;

namespace Garlezo.Core.Database
{
    public class DelphiConnection : Connection
    {
        private IDelphiDecrypter _crypto = null;
        private string _decryptedString = null;
        protected override string DecryptConnectionString()
        {
            if (string.IsNullOrWhiteSpace(_decryptedString))
            {
                // The decrypter is resolved once and then reused.
                _crypto = _crypto ?? ServiceLocator.ServiceLocator.ResolveService<IDelphiDecrypter>();
                
                if (_crypto != null)
                {
                    // When no decrypter resolves, this returns null and the next call tries
                    // resolving again.
                    _decryptedString = _crypto.DecryptString(_encryptedConnectionString);
                }
            }

            return _decryptedString;
        }
        protected override void EncryptConnectionString(string value)
        {
            // We don't do any encryption!
        }

        
    }
    
}
