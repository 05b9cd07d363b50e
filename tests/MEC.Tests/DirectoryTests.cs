using System;
using System.Linq;
using System.Net;
using LANDETRO.UserLookups;
using MEC.Configuration;
using MEC.IpRequest;
using MEC.Sid;
using Xunit;

namespace MEC.Tests
{
    /// <summary>Needs slapd and dnsmasq on 127.0.0.1, as setup/directory.sh starts and seeds them.</summary>
    public class DirectoryTests
    {
        [Fact]
        public void SidAndAddressesOfADirectoryUser()
        {
            Assert.Equal("S-1-5-21-1000-2000-3000-1104", GetSId.GetSID(@"LANDETRO\jsmith"));
            Assert.Equal("S-1-5-21-1000-2000-3000-1104", GetSId.GetSID("john.smith@landetro.local"));
            // An unknown address gives an empty string, not null and not an exception.
            Assert.Equal(string.Empty, GetSId.GetSID("nobody@landetro.local"));
            // Sequence equality is order-sensitive, so the addresses must come back in this order.
            Assert.Equal(new[] { "jsmith@landetro.local", "john.smith@landetro.local", "js@landetro.local" }, GetSId.GetUserEmails("jsmith@landetro.local"));
        }

        [Fact]
        public void AliasListOfADirectoryUserKeepsOnlySmtpAliases()
        {
            var db = new LDAPUserDBLib.AD.ADUserDBClass();
            db.Open(0, "server=127.0.0.1:389");
            try
            {
                // Only one user is asked for. The fetched count shows whether the search matched
                // anyone.
                db.FindUsersEx(SearchTypeEnum.udbSearchDisplayNameWithPF, "*Smith*", false).Next(1, out var user, out var fetched);
                Assert.Equal(1u, fetched);
                var proxies = ((Array)user.GetProp("proxyAddresses")).Cast<string>().ToList();
                // Every kept alias is followed by a semicolon, the last one included.
                Assert.Equal("john.smith@landetro.local;js@landetro.local;", LandetroUserLookupHelperBase.GetEmailAliases(proxies));
            }
            finally
            {
                db.Close();
            }
        }

        [Fact]
        public void MxLookupAgainstTheLocalDnsServer()
        {
            var request = new Request();
            request.AddQuestion(new Question("landetro.com", DnsType.MX, DnsClass.IN));
            var response = Resolver.Lookup(request, IPAddress.Parse("127.0.0.1"));
            Assert.Equal(ReturnCode.NoError, response.ReturnCode);
            Assert.Contains(response.Answers, a => a.Type == DnsType.MX);

            // No DNS server at the address: the test counts it as failed, not as an answer.
            Assert.Throws<NoResponseException>(() => Resolver.Lookup(request, IPAddress.Parse("127.0.0.2")));
        }
    }
}
