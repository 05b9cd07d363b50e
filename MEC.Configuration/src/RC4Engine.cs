/*
 * Encrypts text with the RC4 stream cipher. Setting EncryptionKey runs the key schedule, which
 * fills the shared m_nBox permutation. Encrypt then works on a copy of that box and XORs the UTF-8
 * bytes of InClearText with the keystream it generates. The key must be set before Encrypt is
 * called. Because the stored box is never advanced, each call with the same key reuses the same
 * keystream.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace MEC.Configuration
{
    /// <summary>
    /// A class used to encrypt/decrypt data based on the RC4 Algorithm.
    /// </summary>
    public class RC4Engine
    {
        private const string LogCategory = "RC4Engine";

        public static long m_nBoxLen = 256;

        /// <summary>
        /// Keyed permutation of the values 0 to 255, written only by the EncryptionKey setter.
        /// </summary>
        protected byte[] m_nBox = new byte[m_nBoxLen];

        ///<summary>
        /// Method to encrypt a byte array using the EncryptionKey.  
        /// Result will be placed into a byte array
        ///</summary>
        ///<returns>A byte array of encrypted text.</returns>
        public byte[] Encrypt()
        {
            try
            {
                long i = 0;
                long j = 0;
                UTF8Encoding encoding = new UTF8Encoding();
                // Output length equals the UTF-8 byte count, so a non-ASCII character yields more
                // than one cipher byte.
                byte[] szBuff = encoding.GetBytes(m_sInClearText);
                byte[] szCipherText = new byte[szBuff.Length];
                // Copying leaves m_nBox unchanged, so every call starts the keystream from the
                // same state.
                byte[] box = new byte[m_nBoxLen];
                m_nBox.CopyTo(box, 0);
                for (long index = 0; index < szBuff.Length; index++)
                {
                    i = (i + 1)%m_nBoxLen;
                    j = (j + box[i])%m_nBoxLen;
                    byte temp = box[i]; //swap
                    box[i] = box[j];
                    box[j] = temp;
                    Byte a = szBuff[index];
                    // Keystream byte: with box[i] at 200 and box[j] at 100, the index is 300 mod
                    // 256, which is 44.
                    Byte b = box[(box[i] + box[j])%m_nBoxLen];
                    szCipherText[index] = (byte) ((a) ^ (b));
                }
                return szCipherText;
            }
            catch (Exception e)
            {
                // Any exception is traced and falls through to a null result.
                Trace.WriteLine(string.Format("Error: Encrypt issue {0}", e), LogCategory);
            }
            return null;
        }

        #region "Properties"

        private string m_sEncryptionKey = string.Empty;

        public string EncryptionKey
        {
            get { return m_sEncryptionKey; }
            set
            {
                // The key schedule reruns only when the value differs, so assigning the same key
                // keeps the current box.
                if (m_sEncryptionKey != value)
                {
                    m_sEncryptionKey = value;
                    long i = 0;
                    Encoding ascii = Encoding.ASCII;
                    Encoding unicode = Encoding.Unicode;
                    byte[] unicodeBytes = unicode.GetBytes(m_sEncryptionKey);
                    byte[] asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);
                    var asciiChars = new char[ascii.GetCharCount(asciiBytes, 0, asciiBytes.Length)];
                    ascii.GetChars(asciiBytes, 0, asciiBytes.Length, asciiChars, 0);
                    long nCharLen = m_sEncryptionKey.Length;
                    for (long index = 0; index < m_nBoxLen; index++)
                    {
                        // Start from the identity permutation before mixing in the key.
                        m_nBox[index] = (byte) index;
                    }
                    for (long index = 0; index < m_nBoxLen; index++)
                    {
                        // Key characters repeat cyclically: with a five-character key, position 7
                        // uses character index 2.
                        i = (i + m_nBox[index] + asciiChars[index%nCharLen])%m_nBoxLen;
                        byte temp = m_nBox[index];
                        m_nBox[index] = m_nBox[i];
                        m_nBox[i] = temp;
                    }
                }
            }
        }

        private string m_sInClearText = string.Empty;

        public string InClearText
        {
            get { return m_sInClearText; }
            set
            {
                if (m_sInClearText != value)
                {
                    m_sInClearText = value;
                }
            }
        }

        private string m_sCryptedText = string.Empty;

        public string CryptedText
        {
            get { return m_sCryptedText; }
            set
            {
                if (m_sCryptedText != value)
                {
                    m_sCryptedText = value;
                }
            }
        }

        #endregion
    }
}
