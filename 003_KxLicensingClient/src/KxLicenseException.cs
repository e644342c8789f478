/*
 * Thrown by ClientLicense when a decoded response has a foreign machine key or product code.
 */
using System;

namespace KxLicensing.Client
{
    public class KxLicenseException : Exception
    {
        public KxLicenseException()
        {
        }

        public KxLicenseException(string message)
            : base(message)
        {
        }
    }
}
