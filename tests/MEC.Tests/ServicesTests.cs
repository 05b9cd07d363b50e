using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MailEssentials.ControlLists;
using MailEssentials.ControlLists.Personal.Whitelist;
using Xunit;

namespace MEC.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// A fresh folder per call, so no two stores share files.
        /// </summary>
        internal static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void RuleStoreReadsRulesListsAndEnumerations()
        {
            ConfigurationService cs = ConfigurationService.CreateInstance();
            cs.Init(NewFolder("rules"));

            // Keys are matched as the code spells them (autoupdate/sophos and /Sophos both read).
            IRule general = cs.Read("Rule://general/<General>");
            Assert.Equal("administrator@localhost", general.GetValue("MANAGEREMAIL").ToString());
            IRuleValueList domains = general.GetValueEx("LOCALDOMAIN");
            Assert.Equal(1, domains.Count);
            Assert.Equal("localhost", (string)domains.GetValue("LOCALDOMAIN", 0));
            general.Close();
            Assert.Equal(0, Convert.ToInt32(cs.Read("Rule://autoupdate/sophos").GetValue("FLAGS")));
            // A rule that does not exist reads as null rather than throwing.
            Assert.Null(cs.Read("Rule://exchenv/missing"));

            // The engine list names rules that read back by their RECORDID.
            IRuleValueList plugins = cs.Read("Rule://vse_plugins/plugins").GetValueEx("VSE_PLUGIN");
            // PLUGINRULEID values are full rule paths, passed straight to Read.
            IRule engine = cs.Read(plugins.GetValue("PLUGINRULEID", 0).ToString());
            Assert.Equal(plugins.GetValue("PLUGINRULEID", 0), engine.GetValue("RECORDID"));
            // PLUGIN_ID comes back boxed as an int, not as text.
            Assert.IsType<int>(cs.Read("Rule://scanplugins/plugins").GetValueEx("SCANPLUGIN").GetValue("PLUGIN_ID", 0));

            var ids = new List<string>();
            IEnumRules rules = cs.EnumRules(string.Empty, "deq");
            while (rules.MoveNext())
                ids.Add(rules.CurrentRule.GetValue("RECORDID").ToString());
            // The enumerator is closed once iteration ends. A fresh store holds six deq rules.
            rules.Close();
            Assert.Equal(6, ids.Count);
            Assert.True(Convert.ToBoolean(cs.Read(ids[0]).GetValue("ENABLERULE")));

            int usn = (int)cs.GetDBValue(DbField.USN);
            cs.TriggerUSNUpdate();
            // Only a change is required, not a particular step.
            Assert.NotEqual(usn, (int)cs.GetDBValue(DbField.USN));
        }
    
        [Fact]
        public void PasswordsRoundTripThroughTheCryptoWrappers()
        {
            // As RemotingHelper's EncryptMEPassword/DecryptMEPassword: each secret under its own key.
            IGFICryptoWrapper crypto = new LANDETROCryptoWrapper();
            string stored = crypto.SimpleEncrypt(MEEncryptKeys.RemoteAD, "p@ss w\u00f6rd");
            Assert.NotEqual("p@ss w\u00f6rd", stored);
            Assert.Equal("p@ss w\u00f6rd", crypto.SimpleDecrypt(MEEncryptKeys.RemoteAD, stored));
            // The wrong key must fail with a CryptographicException, not return other text.
            Assert.ThrowsAny<CryptographicException>(() => crypto.SimpleDecrypt(MEEncryptKeys.Updates, stored));
            var buffer = new StringBuilder(256);
            uint size;
            // 0 means success. The buffer's capacity of 256 bounds the decrypted text.
            Assert.Equal(0u, crypto.SimpleDecrypt64(MEEncryptKeys.RemoteAD, stored, buffer, out size));
            Assert.Equal("p@ss w\u00f6rd", buffer.ToString());

            // As EncryptMSECString/DecryptMSECString: the machine store, Base64 text.
            IDataProtector protector = new DataProtectorFactory().buildDataProtector(Store.ComputerBased);
            string text = Convert.ToBase64String(protector.Encrypt(Encoding.UTF8.GetBytes("ldap-user"), null));
            Assert.Equal("ldap-user", Encoding.UTF8.GetString(protector.Decrypt(Convert.FromBase64String(text), null)));
        }
    
        [Fact]
        public void PersonalListPagesCountsAndDuplicates()
        {
            // As the quarantine site's personal list page: one user's list, in pages numbered from 1.
            CPWL_DBHandler pwl = new CDBFactory(SetupType.PROVIDER_MEGUI).GetPersonalWhitelistDB();
            pwl.Init(NewFolder("lists"));
            for (int i = 0; i < 25; i++)
                Assert.True(pwl.Add("S-1-5-21-1", string.Format("user{0:D2}@example.com", i)));
            // Duplicates are found regardless of the address's case, but only within one SID. The
            // same address is accepted for another user.
            Assert.False(pwl.Add("S-1-5-21-1", "USER03@example.com"));
            Assert.True(pwl.Add("S-1-5-21-2", "user03@example.com"));

            Assert.Equal(25, pwl.GetNumberOfWhitelistedEmails("S-1-5-21-1"));
            // Pages count from 1 with 10 per page, so page 3 of 25 holds items 20 to 24, five
            // entries.
            List<string> page3 = pwl.GetWhitelistedEmails("S-1-5-21-1", 3, 10);
            Assert.Equal(new[] { "user20@example.com", "user21@example.com", "user22@example.com", "user23@example.com", "user24@example.com" }, page3);
            foreach (string email in page3)
                Assert.True(pwl.Delete("S-1-5-21-1", email));
            Assert.Empty(pwl.GetWhitelistedEmails("S-1-5-21-1", 3, 10));
            // With those five deleted, page 3 is empty and 20 remain.
            Assert.Equal(20, pwl.GetNumberOfWhitelistedEmails("S-1-5-21-1"));

            // Matching ignores case. The deleted user24 is no longer found.
            Assert.True(pwl.IsEmailWhitelisted("S-1-5-21-1", "User01@Example.com", false));
            Assert.False(pwl.IsEmailWhitelisted("S-1-5-21-1", "user24@example.com"));
        }
    }
}
