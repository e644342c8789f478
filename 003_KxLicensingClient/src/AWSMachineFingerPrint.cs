/*
 * Returns one fixed fingerprint on every call, whatever machine runs it.
 */
namespace KxLicensing.Client
{
    internal sealed class AWSMachineFingerPrint : IMachineFingerPrint
    {
        public string Value()
        {
            return "4876-8DB5-EE85-69D3-FE52-8CF7-395D-2EA9";
        }
    }
}
