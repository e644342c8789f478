/*
 * Thin static wrappers that encrypt and decrypt a string with a password through the Rijndael
 * helper. KxLDAPAuthentication stores its server passwords through them.
 */
namespace Garlezo.Core.Security
{
	/// <summary>
	/// Summary description for KxWebSecurity.
	/// </summary>
	public class KxWebSecurity
	{
		#region Password Hashing

		public static string EncryptString(string InputText, string Password) {
			return Encryption.Rijndael.EncryptString(InputText, Password);
		}

		public static string DecryptString(string InputText, string Password) {
			return Encryption.Rijndael.DecryptString(InputText, Password);
		}

		#endregion

		public KxWebSecurity()
		{
		}
	}
}
