/*
 * Checks how User.Authenticate decides a sign-in: only the password set with SetPassword is
 * compared, and neither the temporary password nor the Enabled flag plays a part. An empty
 * password passes only for the guest account that has no password. A null credential is refused
 * with an exception.
 */
using System;
using System.Net;
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Xunit;

namespace CoreEntities.Tests
{
    public class UserTests
    {
        /// <summary>
        /// Each test starts from an enabled user with Secret-123 as its password and a fresh Id, so
        /// none of them matches the well-known guest Id.
        /// </summary>
        private static User NewUser()
        {
            var user = new User("Alice", "Alice", "Tester", "alice@example.com", true) { Id = Guid.NewGuid() };
            user.SetPassword("Secret-123");
            return user;
        }

        [Fact]
        public void ATemporaryPasswordDoesNotSignIn()
        {
            // Authenticate checks the password only; the temporary one is kept apart for the reset.
            var user = NewUser();
            user.SetTemporaryPassword("Temp-456");

            Assert.False(user.Authenticate(new NetworkCredential("alice", "Temp-456")));
            Assert.True(user.Authenticate(new NetworkCredential("alice", "Secret-123")));
            Assert.NotEqual(user.Password, user.TemporaryPassword);
        }

        [Fact]
        public void ADisabledUserStillHasItsPasswordChecked()
        {
            // Enabled is not Authenticate's to check: the password alone decides.
            var user = NewUser();
            user.Enabled = false;

            Assert.True(user.Authenticate(new NetworkCredential("alice", "Secret-123")));
            Assert.False(user.Authenticate(new NetworkCredential("alice", "wrong")));
        }

        [Fact]
        public void OnlyTheGuestWithNoPasswordTakesAnEmptyOne()
        {
            // Only the Id marks the guest: both users are built alike with no password, yet Bob's
            // empty password is refused.
            var guest = new User("Guest", "Guest", null, string.Empty, true) { Id = WellKnownID.User.Guest };
            var other = new User("Bob", "Bob", null, string.Empty, true) { Id = Guid.NewGuid() };

            Assert.True(guest.Authenticate(new NetworkCredential("guest", string.Empty)));
            Assert.False(other.Authenticate(new NetworkCredential("bob", string.Empty)));

            // Once a password is set, the guest loses the empty-password sign-in.
            guest.SetPassword("guest-pw");
            Assert.False(guest.Authenticate(new NetworkCredential("guest", string.Empty)));
        }

        [Fact]
        public void MissingCredentialsThrow()
        {
            Assert.Throws<ArgumentException>(() => NewUser().Authenticate(null));
        }
    }
}
