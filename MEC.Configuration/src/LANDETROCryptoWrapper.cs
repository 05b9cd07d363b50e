/*
 * Exposes the static LANDETROCrypto methods through the IGFICryptoWrapper interface, so code
 * written against the interface reaches them through an instance.
 */
using LANDETROCryptoStub;
using System.Text;

namespace MEC.Configuration
{
    /// <summary>
    /// Passes each call straight through to LANDETROCrypto without changing any argument or result.
    /// </summary>
    public class LANDETROCryptoWrapper : IGFICryptoWrapper
    {
        /// <summary>
        /// Key and data go through unchanged, so null or malformed input is handled or rejected by
        /// the library alone.
        /// </summary>
        public string SimpleDecrypt( string szKey, string szEncryptedData )
        {
            return LANDETROCrypto.SimpleDecrypt(szKey, szEncryptedData);
        }
        /// <summary>
        /// The buffer-filling forms pass the caller's StringBuilder and out size straight to the
        /// library. The returned uint and cchDataSize are whatever the library produces, so buffer
        /// sizing follows the library's rules.
        /// </summary>
        public uint SimpleDecrypt32(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleDecrypt32(szKey, szEncryptedData, szData, out cchDataSize);
        }
        public uint SimpleDecrypt64(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleDecrypt64(szKey, szEncryptedData, szData, out cchDataSize);
        }
        public uint SimpleDecryptWrap(string szKey, string szEncryptedData, StringBuilder szData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleDecryptWrap(szKey, szEncryptedData, szData, out cchDataSize);
        }
        /// <summary>
        /// Mirrors SimpleDecrypt with the same key argument first; the two forms differ only in how
        /// the result is returned.
        /// </summary>
        public string SimpleEncrypt(string szKey, string szData)
        {
            return LANDETROCrypto.SimpleEncrypt(szKey, szData);
        }
        public uint SimpleEncrypt32(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleEncrypt32(szKey, szData, szEncryptedData, out cchDataSize);
        }
        public uint SimpleEncrypt64(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleEncrypt64(szKey, szData, szEncryptedData, out cchDataSize);
        }
        public uint SimpleEncryptWrap(string szKey, string szData, StringBuilder szEncryptedData, out uint cchDataSize)
        {
            return LANDETROCrypto.SimpleEncryptWrap(szKey, szData, szEncryptedData, out cchDataSize);
        }
    }
}
