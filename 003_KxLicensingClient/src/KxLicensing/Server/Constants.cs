/*
 * Holds the key ClientLicense passes to EncryptString for requests.
 */
namespace KxLicensing.Server
{
    internal class Constants
    {
        internal const string Key = "REPLACE_WITH_LICENSING_KEY";
    }
}
