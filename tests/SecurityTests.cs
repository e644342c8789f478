/*
 * Checks that PasswordManager accepts a password only together with its own salt and hash, and
 * that KxWebSecurity decrypts only with the password it encrypted with.
 */
using System.Security.Cryptography;
using Garlezo.Core.Security;
using Xunit;

namespace Enterprise.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void PasswordManagerValidatesOnlyTheRightPasswordAgainstSaltAndHash()
        {
            var created = new PasswordManager("s3cret!");

            Assert.True(new PasswordManager("s3cret!", created.Salt, created.HashedPassword).IsValid);
            Assert.False(new PasswordManager("S3cret!", created.Salt, created.HashedPassword).IsValid);
            // A new manager's salt, paired with the first manager's hash, must fail, so the salt
            // takes part in the hash and differs between managers.
            Assert.False(new PasswordManager("s3cret!", new PasswordManager("s3cret!").Salt, created.HashedPassword).IsValid);
        }

        [Fact]
        public void WebSecurityDecryptsWithTheSamePasswordOnly()
        {
            var encrypted = KxWebSecurity.EncryptString("Server=db;Password=x", "key-1");

            Assert.NotEqual("Server=db;Password=x", encrypted);
            Assert.Equal("Server=db;Password=x", KxWebSecurity.DecryptString(encrypted, "key-1"));
            string wrong;
            // A wrong key may throw CryptographicException or return other text. Either outcome
            // passes, since null never equals the plain text.
            try
            {
                wrong = KxWebSecurity.DecryptString(encrypted, "key-2");
            }
            catch (CryptographicException)
            {
                wrong = null;
            }
            Assert.NotEqual("Server=db;Password=x", wrong);
        }
    }
}
