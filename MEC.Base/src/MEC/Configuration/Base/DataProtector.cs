using System.Security.Cryptography;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Whose data-protection key protects the data.
    /// </summary>
    public enum Store
    {
        /// <summary>The machine's key: any process of this machine can decrypt.</summary>
        ComputerBased,
        /// <summary>The current user's key.</summary>
        UserBased
    }

    public interface IDataProtector
    {
        byte[] Encrypt(byte[] plainText, byte[] optionalEntropy);

        byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy);
    }

    public interface IDataProtectorFactory
    {
        IDataProtector buildDataProtector(Store tempStore);
    }

    /// <summary>
    /// Data protection through ProtectedData (DPAPI; Mono keeps the keys in files).
    /// </summary>
    public class DataProtector : IDataProtector
    {
        private readonly DataProtectionScope scope;

        public DataProtector(Store store)
        {
            scope = store == Store.ComputerBased ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        public byte[] Encrypt(byte[] plainText, byte[] optionalEntropy)
        {
            return ProtectedData.Protect(plainText, optionalEntropy, scope);
        }

        public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
        {
            return ProtectedData.Unprotect(cipherText, optionalEntropy, scope);
        }
    }
}
