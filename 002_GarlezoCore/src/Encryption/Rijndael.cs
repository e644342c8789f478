using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Garlezo.Core.Encryption
{
    /// <summary>
    /// Password-based Rijndael (AES-256, CBC) for text. The key and IV are derived from the
    /// password and a random salt; the result is the base64 of salt and cipher text. Both methods
    /// also serve as string extensions, e.g. text.EncryptString(password).
    /// </summary>
    public static class Rijndael
    {
        private const int SaltSize = 16;
        private const int Iterations = 1000;

        public static string EncryptString(this string InputText, string Password)
        {
            if (string.IsNullOrEmpty(InputText))
            {
                return string.Empty;
            }
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                using (ICryptoTransform encryptor = CreateAlgorithm(Password, salt).CreateEncryptor())
                using (CryptoStream crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(InputText);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the password is not the one the text was
        /// encrypted with (or, rarely, gives other text).
        /// </summary>
        public static string DecryptString(this string InputText, string Password)
        {
            if (string.IsNullOrEmpty(InputText))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(InputText);
            byte[] salt = new byte[SaltSize];
            Array.Copy(data, salt, SaltSize);
            using (ICryptoTransform decryptor = CreateAlgorithm(Password, salt).CreateDecryptor())
            {
                byte[] plain = decryptor.TransformFinalBlock(data, SaltSize, data.Length - SaltSize);
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static SymmetricAlgorithm CreateAlgorithm(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(password ?? string.Empty, salt, Iterations))
            {
                RijndaelManaged algorithm = new RijndaelManaged();
                algorithm.Key = derived.GetBytes(32);
                algorithm.IV = derived.GetBytes(16);
                return algorithm;
            }
        }
    }
}
