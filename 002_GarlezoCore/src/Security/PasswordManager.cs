using System;
using Garlezo.Core.Encryption;

namespace Garlezo.Core.Security
{
  /// <summary>
  /// Helper class to generate password Hash from 
  /// teh given password string and validate the password from
  /// database.
  /// </summary>
  public class PasswordManager
  {
    /// <summary>
    /// Gets the Password
    /// </summary>
    public string Password { get; private set; }

    /// <summary>
    /// Gets the Salt
    /// </summary>
    public string Salt { get; private set; }

    /// <summary>
    /// Gets the Hashed password
    /// </summary>
    public string HashedPassword { get; private set; }

    /// <summary>
    /// Gets the last validation status.
    /// </summary>
    public bool IsValid { get; private set; }

    /// <summary>
    /// Constructor to generate hashed password for the given
    /// password string
    /// </summary>
    /// <param name="newPassword">new password string</param>
    public PasswordManager(string newPassword)
    {
      // Resets first, so fields this constructor doesn't set are empty and IsValid is false.
      Reset();

      Password = newPassword;
      this.GeneratePasswordHashFromNewPassword();
    }

    /// <summary>
    /// Constructor to validate the login password
    /// with the salt and password hash string from the database.
    /// </summary>
    /// <param name="enteredPassword">the password string entered.</param>
    /// <param name="currentSalt">the salt string from the database.</param>
    /// <param name="currentHashedPassword">the hashed password from teh database</param>
    public PasswordManager(string enteredPassword, string currentSalt, string currentHashedPassword)
    {
      Reset();

      // Reset first, so a failed hash call leaves IsValid false.
      Password = enteredPassword;
      Salt = currentSalt;
      HashedPassword = currentHashedPassword;

      this.ValidatePasswordEntered();
    }

    /// <summary>
    /// Method to generate the hashed password
    /// </summary>
    private void GeneratePasswordHashFromNewPassword()
    {
      // A new random GUID string for every new password. Salt and HashedPassword must be stored
      // together, because validation needs both.
      Salt = System.Guid.NewGuid().ToString();
      HashedPassword = KxSHA1.Hash(Password, Salt);
      // A freshly generated hash always counts as valid.
      IsValid = true;
    }

    /// <summary>
    /// Method to reset the local parameters
    /// </summary>
    private void Reset()
    {
      Password = string.Empty;
      Salt = string.Empty;
      HashedPassword = string.Empty;
      IsValid = false;
    }

    /// <summary>
    /// Method to validate the Password entered
    /// with the hashed password and salt.
    /// </summary>
    private void ValidatePasswordEntered()
    {
      // Ordinal, case-sensitive comparison. A null stored hash gives false.
      IsValid = KxSHA1.Hash(Password, Salt).Equals(HashedPassword);
    }
  }
}
