using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Finds, adds, creates and removes the certificates the multi-node channels use in the
    /// machine's certificate stores.
    /// </summary>
    public static class X509CertificateManager
    {
        /// <summary>The certificates in the store that match; an empty list when none do.</summary>
        public static List<X509Certificate2> GetCertificate(string findValue, X509FindType findType, StoreName storeName, StoreLocation location)
        {
            var store = new X509Store(storeName, location);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(findType, findValue, false).Cast<X509Certificate2>().ToList();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Puts the certificate in the store (a new self-signed one for subject CN=findValue when
        /// certificate is null), first removing the matching ones when removeIfExist is set.
        /// Returns the certificate stored, or null when the store refuses it.
        /// </summary>
        public static X509Certificate2 CreateCertificate(X509Certificate2 certificate, string findValue, X509FindType findType, StoreName storeName, StoreLocation location, bool removeIfExist = false)
        {
            try
            {
                if (removeIfExist)
                    RemoveCertificate(findValue, findType, storeName, location);
                certificate = certificate ?? SelfSigned(findValue);
                var store = new X509Store(storeName, location);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(certificate);
                }
                finally
                {
                    store.Close();
                }
                return certificate;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("X509CertificateManager.CreateCertificate: " + ex, "RemotingHelper");
                return null;
            }
        }

        public static void RemoveCertificate(string findValue, X509FindType findType, StoreName storeName, StoreLocation location)
        {
            var store = new X509Store(storeName, location);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                foreach (var certificate in store.Certificates.Find(findType, findValue, false))
                    store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>A new RSA 2048 certificate for CN=subjectName, signed by its own key, valid for 10 years.</summary>
        private static X509Certificate2 SelfSigned(string subjectName)
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                var builder = new Mono.Security.X509.X509CertificateBuilder(3)
                {
                    SerialNumber = Guid.NewGuid().ToByteArray(),
                    IssuerName = "CN=" + subjectName,
                    SubjectName = "CN=" + subjectName,
                    NotBefore = DateTime.UtcNow.AddDays(-1),
                    NotAfter = DateTime.UtcNow.AddYears(10),
                    SubjectPublicKey = key
                };
                var pkcs12 = new Mono.Security.X509.PKCS12 { Password = string.Empty };
                pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
                pkcs12.AddPkcs8ShroudedKeyBag(key);
                return new X509Certificate2(pkcs12.GetBytes(), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }
    }
}
