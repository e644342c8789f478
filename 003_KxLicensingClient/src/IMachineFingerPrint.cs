/*
 * Supplies the machine identifier that ClientLicense sends and checks as MachineKey.
 */
namespace KxLicensing.Client
{
    internal interface IMachineFingerPrint
    {
        string Value();
    }
}
