using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Continua.Shared.DirectoryServices;
using Xunit;

namespace CoreEntities.Tests
{
    // Against Debian's slapd on 127.0.0.1, started by .ci/run with ldap/start-slapd.sh (port LDAP_TEST_PORT, default
    // 10389) from ldap/test-tree.ldif; System.DirectoryServices is the stand-in in stubs/DirectoryServices. The
    // domain doubles as the server part of the LDAP path, so the tests' domain is "127.0.0.1:port".
    public class LdapUtilitiesTests
    {
        private static readonly string Directory = "127.0.0.1:" + (Environment.GetEnvironmentVariable("LDAP_TEST_PORT") ?? "10389");

        [Theory]
        [InlineData("alice", "Secret-123", true)]
        [InlineData("alice", "Secret-12", false)]
        [InlineData("alice", "", false)]
        public void SigningInTakesOnlyTheAccountsOwnPassword(string userName, string password, bool expected)
        {
            Assert.Equal(expected, LdapUtilities.Authenticate(new NetworkCredential(userName, password, Directory)));
        }

        [Theory]
        [InlineData("alice", "S-1-5-21-1004336348-1177238915-682003330-1105")]
        [InlineData("al*", null)]
        public void TheSidComesForTheAccountNamedAndNoOther(string samAccountName, string expected)
        {
            // "al*" must be looked up as that literal name, not as a pattern matching alice.
            Assert.Equal(expected, LdapUtilities.GetUserSid(Directory + "\\" + samAccountName));
        }

        private static string UnusedLoopbackAddress()
        {
            // A port that was free a moment ago: nothing listens there, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        [Fact]
        public void SigningInWithTheDirectoryDownFails()
        {
            Assert.False(LdapUtilities.Authenticate(new NetworkCredential("alice", "Secret-123", UnusedLoopbackAddress())));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoSidComesWhenTheDirectoryIsDownOrTheNameHasNoDomain(bool withDomain)
        {
            Assert.Null(LdapUtilities.GetUserSid(withDomain ? UnusedLoopbackAddress() + "\\alice" : "alice"));
        }

        [Theory]
        [InlineData("AQUAAAAAAAUVAAAA3PTcO4M9K0aCi6YoUQQAAA==", "S-1-5-21-1004336348-1177238915-682003330-1105")]
        [InlineData("AQIAAAAAAAUgAAAAIAIAAA==", "S-1-5-32-544")]
        public void BinarySidsReadAsText(string sidBase64, string expected)
        {
            // objectSid as a directory sends it: revision, sub-authority count, big-endian authority, sub-authorities.
            var convert = typeof(LdapUtilities).GetMethod("ConvertByteToStringSid", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.Equal(expected, convert.Invoke(null, new object[] { System.Convert.FromBase64String(sidBase64) }));
        }
    }
}
