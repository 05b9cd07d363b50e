using System;
using System.Security.Cryptography;
using System.Text;

namespace LANDETROCryptoStub
{
    /// <summary>
    /// Password encryption keyed by a purpose string (MEEncryptKeys): the data is protected
    /// with the machine's data-protection key (ProtectedData, LocalMachine; Mono keeps that
    /// key in a file), the purpose string taking part as entropy, and written as Base64. A
    /// value decrypts only with the key it was encrypted with, on the same machine.
    /// The sized forms (32, 64, Wrap: one routine for each native build) fill the caller's
    /// buffer and return 0, or an error code with the size needed.
    /// </summary>
    public static class LANDETROCrypto
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_INVALID_DATA = 13;
        public const uint ERROR_INSUFFICIENT_BUFFER = 122;

        public static string SimpleEncrypt(string szKey, string szData)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(szData ?? string.Empty), Entropy(szKey), DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string SimpleDecrypt(string szKey, string szEncryptedData)
        {
            if (string.IsNullOrEmpty(szEncryptedData))
                return string.Empty;
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(szEncryptedData), Entropy(szKey), DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        public static uint SimpleEncrypt32(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return Sized(() => SimpleEncrypt(szKey, szData), szEncryptedData, out cchDataSize);
        }

        public static uint SimpleEncrypt64(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return Sized(() => SimpleEncrypt(szKey, szData), szEncryptedData, out cchDataSize);
        }

        public static uint SimpleEncryptWrap(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return Sized(() => SimpleEncrypt(szKey, szData), szEncryptedData, out cchDataSize);
        }

        public static uint SimpleDecrypt32(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return Sized(() => SimpleDecrypt(szKey, szEncryptedData), szData, out cchDataSize);
        }

        public static uint SimpleDecrypt64(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return Sized(() => SimpleDecrypt(szKey, szEncryptedData), szData, out cchDataSize);
        }

        public static uint SimpleDecryptWrap(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return Sized(() => SimpleDecrypt(szKey, szEncryptedData), szData, out cchDataSize);
        }

        private static byte[] Entropy(string szKey)
        {
            return Encoding.UTF8.GetBytes(szKey ?? string.Empty);
        }

        private static uint Sized(Func<string> work, StringBuilder buffer, out uint cchDataSize)
        {
            string result;
            try
            {
                result = work();
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                cchDataSize = 0;
                return ERROR_INVALID_DATA;
            }
            cchDataSize = (uint)result.Length;
            if (buffer == null || (buffer.Capacity < result.Length && buffer.MaxCapacity < result.Length))
                return ERROR_INSUFFICIENT_BUFFER;
            buffer.Clear();
            buffer.Append(result);
            return ERROR_SUCCESS;
        }
    }
}
