using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Continua.Shared.DirectoryServices;
using Xunit;

namespace CoreEntities.Tests
{
    // On Mono, System.DirectoryServices cannot carry LdapUtilities' sign-in and SID look-up (DirectoryEntry.NativeObject
    // is not implemented, values come back as strings, and only Active Directory takes a "DOMAIN\user" bind name),
    // so these follow the paths that do run: a directory that cannot be reached gives false or null, never an
    // exception.
    public class LdapUtilitiesTests
    {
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
