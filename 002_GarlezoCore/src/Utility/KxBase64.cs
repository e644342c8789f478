/*
 * Converts UTF-8 text or raw bytes to and from base64, treating a null string as empty.
 */
using System;
using System.Text;

namespace Garlezo.Core.Utility
{
    /// <summary>
    /// Base64 for text (as UTF-8) and for bytes.
    /// </summary>
    public static class KxBase64
    {
        public static string Base64Encode(string data)
        {
            return Base64Encode(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        public static string Base64Encode(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static string Base64Decode(string data)
        {
            // Null or empty input decodes to an empty string; text that is not valid base64 makes
            // Convert.FromBase64String throw a FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(data ?? string.Empty));
        }
    }
}
