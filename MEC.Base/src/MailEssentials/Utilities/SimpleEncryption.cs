using System;
using System.Security.Cryptography;
using System.Text;

namespace MailEssentials.Utilities
{
    /// <summary>
    /// Reversible encryption of stored settings (such as the reporting database password) with
    /// the machine's data-protection key, written as Base64.
    /// </summary>
    public static class SimpleEncryption
    {
        public static string SimpleEncrypt(string data)
        {
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(data ?? string.Empty), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedData);
        }

        public static string SimpleDecrypt(string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.LocalMachine));
        }
    }
}
