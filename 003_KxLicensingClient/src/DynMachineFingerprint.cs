/*
 * ClientLicense's fallback fingerprint source, delegating to MachineFingerPrint.Value.
 */
namespace KxLicensing.Client
{
    class DynMachineFingerprint : IMachineFingerPrint
    {
        public string Value()
        {
            return MachineFingerPrint.Value();
        }
    }
}
