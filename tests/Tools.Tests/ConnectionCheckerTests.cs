using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tools.Tests
{
    // SQL Server does not run here: these follow the checker's error paths; the path that opens a
    // connection is followed through the code.
    public class ConnectionCheckerTests
    {
        [Fact]
        public void AnEmptyStringIsReported()
        {
            Programs.Run("ConnectionChecker.exe", null, out var output, " ");

            Assert.Equal("The connection string is empty.", output.Trim());
        }

        [Fact]
        public void AStringWithNoServerIsReported()
        {
            Programs.Run("ConnectionChecker.exe", null, out var output, "Database=ci;Integrated Security=true");

            Assert.Equal("The connection string Server or DataSource is missing or empty.", output.Trim());
        }

        [Fact]
        public void ARefusedConnectionIsReported()
        {
            // A port that was free a moment ago: nothing listens there, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Programs.Run("ConnectionChecker.exe", null, out var output, $"Server=127.0.0.1,{port};Database=ci;User Id=sa;Password=x");

            Assert.StartsWith("Failed to open a connection to the database using the connection string. Details: ", output.Trim());
        }
    }
}
