using System;
using System.Security.Cryptography;
using System.Text;

namespace dramerio.Obiwan.Settings
{
    /// <summary>
    /// Encrypts the secrets kept in settings.xml for the current user of this machine. Null or
    /// empty values are given back as they are.
    /// </summary>
    public static class Crypto
    {
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return encryptedText;
            }
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
