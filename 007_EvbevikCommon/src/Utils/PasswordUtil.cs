/*
 * Encrypts a password to bytes with Windows data protection under the current user's scope, and
 * turns such bytes back into the password; null passes through both ways as null.
 */
using System.Security.Cryptography;
using System.Text;

namespace Evbevik.Common.Utils
{
    /// <summary>
    /// Keeps saved passwords readable only by the user who saved them.
    /// </summary>
    public static class PasswordUtil
    {
        public static byte[] EncodePassword(string password)
        {
            if (password == null)
                return null;
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        }

        public static string DecodePassword(byte[] encoded)
        {
            if (encoded == null)
                return null;
            // Unprotect throws a CryptographicException when the bytes were protected by another
            // user or are damaged.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encoded, null, DataProtectionScope.CurrentUser));
        }
    }
}
