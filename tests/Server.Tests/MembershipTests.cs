using System;
using System.ServiceModel;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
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
                var created = client.Proxy.CreateUser(new UserDTO { UserName = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.org", Password = "engine", Enabled = true });

                var read = client.Proxy.GetUserById(created.Id);
                Assert.Equal("ada", read.UserName);
                Assert.Equal("Ada Lovelace", read.FullName);
                Assert.Null(read.Password);
                Assert.Equal(created.Id, client.Proxy.GetUserByUserName("ADA").Id);

                var response = client.Proxy.Authenticate("ada", "engine");
                Assert.Equal(AuthenticationResult.Successful, response.Result);
                Assert.Equal("ada", response.MatchedUserName);
                Assert.Equal(AuthenticationResult.Failed, client.Proxy.Authenticate("ada", "Engine").Result);
            }
        }

        [Fact]
        public void AMissingUserComesBackAsATypedFault()
        {
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                var id = Guid.NewGuid();
                var fault = Assert.Throws<FaultException<ResourceMissingFault>>(() => client.Proxy.GetUserById(id));
                Assert.Contains(id.ToString(), fault.Message);
            }
        }

        [Fact]
        public void AUserWithoutANameIsRefused()
        {
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                var fault = Assert.Throws<FaultException<ValidationFault>>(() => client.Proxy.CreateUser(new UserDTO { FirstName = "No", Email = "no@example.org", Password = "x" }));
                Assert.Equal("The UserName field is required.", fault.Message);
            }
        }
    }
}
