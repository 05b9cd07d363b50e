namespace MailEssentials.Utilities
{
    /// <summary>
    /// Reversible encryption of stored settings (such as the reporting database password) with
    /// the machine's data-protection key, written as Base64: the password encryption with no key.
    /// </summary>
    public static class SimpleEncryption
    {
        public static string SimpleEncrypt(string data)
        {
            return LANDETROCryptoStub.LANDETROCrypto.SimpleEncrypt(null, data);
        }

        public static string SimpleDecrypt(string data)
        {
            return LANDETROCryptoStub.LANDETROCrypto.SimpleDecrypt(null, data);
        }
    }
}
