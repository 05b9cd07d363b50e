using System;
using System.Security.Cryptography;
using System.Text;
using MEC.AutoUpdate.AuBase;

namespace MEC.AutoUpdate
{
    /// <summary>
    /// Encodes the proxy credentials the auto-update settings store, and decodes them again:
    /// machine-scoped data protection, stored as Base64 text.
    /// </summary>
    public class AuDriver : MarshalByRefObject, IAuUpdateComponent
    {
        public string Enc(string str)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(str), null, DataProtectionScope.LocalMachine));
        }

        public string Dec(string str)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(str), null, DataProtectionScope.LocalMachine));
        }
    }
}
