using System;
using System.Security.Cryptography;
using System.Text;

namespace Garlezo.Core.Encryption
{
    public static class KxSHA1
    {
        /// <summary>
        /// The base64 SHA-1 hash of the salt followed by the password.
        /// </summary>
        public static string Hash(string password, string salt)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
            }
        }
    }
}
