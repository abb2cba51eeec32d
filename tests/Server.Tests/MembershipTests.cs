/*
 * Tests the membership contract through ServiceClientFactory on two servers: one that checks its
 * own passwords and one in Windows mode. The first class creates a user, reads it back by Id and
 * by name, and authenticates. It also checks that an unknown Id and a missing user name come back
 * as typed faults with their messages. The second class needs a Windows account SID to create a
 * user, and checks that an update without the SID keeps the user and its lookup by SID.
 */
using System;
using System.ServiceModel;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Status;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Calls the console server's contracts the way the web front end does, through ServiceClientFactory.
    /// </summary>
    public class MembershipTests : IClassFixture<ConsoleServer>
    {
        [Fact]
        public void ACreatedUserIsReadBackAndLogsIn()
        {
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                // The user is created with a password, then read back and logged in with it.
                var created = client.Proxy.CreateUser(new UserDTO { UserName = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.org", Password = "engine", Enabled = true });

                var read = client.Proxy.GetUserById(created.Id);
                Assert.Equal("ada", read.UserName);
                // FullName joins first and last name with a space. The password never comes back
                // on a read.
                Assert.Equal("Ada Lovelace", read.FullName);
                Assert.Null(read.Password);
                // The lookup by user name ignores case, so "ADA" finds the created user.
                Assert.Equal(created.Id, client.Proxy.GetUserByUserName("ADA").Id);

                var response = client.Proxy.Authenticate("ada", "engine");
                Assert.Equal(AuthenticationResult.Successful, response.Result);
                Assert.Equal("ada", response.MatchedUserName);
                // Authentication is case-sensitive for the password, so "Engine" fails.
                Assert.Equal(AuthenticationResult.Failed, client.Proxy.Authenticate("ada", "Engine").Result);
            }
        }

        [Fact]
        public void AMissingUserComesBackAsATypedFault()
        {
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                var id = Guid.NewGuid();
                // A random Id matches no user. The fault message includes the Id.
                var fault = Assert.Throws<FaultException<ResourceMissingFault>>(() => client.Proxy.GetUserById(id));
                Assert.Contains(id.ToString(), fault.Message);
            }
        }

        [Fact]
        public void AUserWithoutANameIsRefused()
        {
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                // UserName is left out, and the fault message gives the exact validation text.
                var fault = Assert.Throws<FaultException<ValidationFault>>(() => client.Proxy.CreateUser(new UserDTO { FirstName = "No", Email = "no@example.org", Password = "x" }));
                Assert.Equal("The UserName field is required.", fault.Message);
            }
        }
    }

    /// <summary>
    /// The membership service of a server in Windows mode, called as the web's installation and user pages call it.
    /// </summary>
    public class WindowsMembershipTests : IClassFixture<WindowsConsoleServer>
    {
        [Fact]
        public void TheAdministratorIsADirectoryUserWhoStaysOneWhenSavedWithoutTheSid()
        {
            const string sid = "S-1-5-21-1004336348-1177238915-682003330-1105";
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                // In Windows mode, a user without a SID is refused.
                var fault = Assert.Throws<FaultException<ValidationFault>>(() => client.Proxy.CreateUser(new UserDTO { UserName = "alice", FirstName = "Alice", Email = "alice@example.org", Enabled = true }));
                Assert.Equal("The Windows account SID is required.", fault.Message);

                var alice = client.Proxy.CreateUser(new UserDTO { UserName = "alice", FirstName = "Alice", Email = "alice@example.org", Sid = sid, Enabled = true });
                // The update sends no SID. The user is still found by the SID it was created with,
                // and shows the updated FullName.
                client.Proxy.UpdateUser(new UserDTO { Id = alice.Id, UserName = "alice", FirstName = "Alice", LastName = "Tester", Email = "alice@example.org", Enabled = true });
                Assert.Equal(AuthConfigurationState.AdministratorsFound, client.Proxy.GetAuthenticationConfigurationState());
                Assert.Equal("Alice Tester", client.Proxy.GetUserPrincipalBySid(sid).User.FullName);
            }
        }
    }
}
