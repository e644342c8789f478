using System;
using System.Security.Cryptography;
using System.Text;

namespace KxLicensing.Client
{
    /// <summary>
    /// This machine's fingerprint, from what the machine reports of itself (name, processor count,
    /// operating system), as eight groups of four hex digits, e.g. 4876-8DB5-EE85-69D3-FE52-8CF7-395D-2EA9.
    /// </summary>
    internal static class MachineFingerPrint
    {
        public static string Value()
        {
            var source = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem);

            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            }

            var groups = new string[8];
            for (var i = 0; i < groups.Length; i++)
            {
                groups[i] = hash[2 * i].ToString("X2") + hash[2 * i + 1].ToString("X2");
            }
            return string.Join("-", groups);
        }
    }
}
