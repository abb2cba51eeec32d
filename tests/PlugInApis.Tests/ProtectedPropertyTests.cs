/*
 * Checks the protected-property contract shared by build event handler and trigger plug-ins.
 * SetProtectedPropertyValue stores an encrypted value and GetEncryptedPropertyValue returns it as
 * stored. The base class's GetDecryptedPropertyValue and GetProtectedPropertyValue turn that into
 * plain text or a mask. The event handler is also round-tripped through BinaryFormatter to show
 * that the encrypted value survives serialization and that the OnDeserialized override is called.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;
using Xunit;

namespace Continua.PlugInApis.Tests
{
    // No build event handler plug-in builds yet and no trigger plug-in exists in the tree: these are the
    // smallest concrete ones, keeping a protected property the way the plug-ins of the tree do.
    [Serializable]
    public class TestEventHandlerPlugIn : BuildEventHandlerPlugIn
    {
        /// <summary>
        /// After SetProtectedPropertyValue this holds the encrypted value. The second test assigns
        /// plain text directly to show how an unencrypted value is read back.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Because this field is not serialized, it starts false after deserialization and becomes
        /// true only if OnDeserialized runs.
        /// </summary>
        [NonSerialized]
        public bool DeserializedHookRan;

        public override string GetDescription(IBuildEventHandlerDescriptionContext context) => "test";
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context) => null;
        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context) => null;

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // The name is matched case-insensitively, so the first test's lowercase "password" is
            // accepted.
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                Password = value.Encrypt();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored value without decrypting it. Any other name gives false with null,
        /// which the second test sees through GetDecryptedPropertyValue("UserName").
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            if (!propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
                return false;
            value = Password;
            return true;
        }

        public override void OnDeserialized()
        {
            DeserializedHookRan = true;
        }
    }

    public class TestTriggerPlugIn : TriggerPlugIn
    {
        public string Token { get; set; }

        public override string GetDescription(ITriggerDescriptionContext context) => "test";
        public override bool ExecuteAsynchronously => false;
        public override string Name => "Test";

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // Unlike the event handler, the match here is exact and case-sensitive.
            if (propertyName != nameof(Token))
                return false;
            Token = value.Encrypt();
            return true;
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Gives Token for the matching name and null otherwise, and returns whether the name
            // matched.
            value = propertyName == nameof(Token) ? Token : null;
            return propertyName == nameof(Token);
        }
    }

    public class ProtectedPropertyTests
    {
        [Fact]
        public void EventHandlerStoresProtectedValueEncryptedAndReadsItBackDecryptedAfterReload()
        {
            var plugIn = new TestEventHandlerPlugIn();
            Assert.True(plugIn.SetProtectedPropertyValue("password", "s3cret pass"));
            // The stored form differs from the input, which shows the value was encrypted and not
            // just copied.
            Assert.NotEqual("s3cret pass", plugIn.Password);

            TestEventHandlerPlugIn reloaded;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, plugIn);
                stream.Position = 0;
                // The stream is rewound first so the new formatter reads from the start of what
                // was written.
                reloaded = (TestEventHandlerPlugIn)new BinaryFormatter().Deserialize(stream);
            }

            Assert.True(reloaded.DeserializedHookRan);
            Assert.True(reloaded.GetDecryptedPropertyValue("Password", out var decrypted));
            Assert.Equal("s3cret pass", decrypted);
            Assert.True(reloaded.GetProtectedPropertyValue("Password", out var masked));
            // The mask is ten asterisks even though the secret has eleven characters, so the mask
            // does not reveal the length.
            Assert.Equal("**********", masked);
        }

        [Fact]
        public void EventHandlerReadsUnencryptedOrEmptyValuesAsStoredAndUnknownPropertiesAsMissing()
        {
            var plugIn = new TestEventHandlerPlugIn { Password = "entered before encryption" };
            // A value that was never encrypted comes back exactly as stored instead of failing to
            // decrypt.
            Assert.True(plugIn.GetDecryptedPropertyValue("Password", out var value));
            Assert.Equal("entered before encryption", value);

            plugIn.Password = string.Empty;
            Assert.True(plugIn.GetProtectedPropertyValue("Password", out var masked));
            // An empty value masks to an empty string, not to asterisks.
            Assert.Equal(string.Empty, masked);

            Assert.False(plugIn.GetDecryptedPropertyValue("UserName", out value));
            Assert.Null(value);
            Assert.False(plugIn.SetProtectedPropertyValue("UserName", "x"));
        }

        [Fact]
        public void TriggerStoresProtectedValueEncryptedAndReadsItBackDecrypted()
        {
            var trigger = new TestTriggerPlugIn();
            Assert.True(trigger.SetProtectedPropertyValue("Token", "t0ken"));

            Assert.True(trigger.GetEncryptedPropertyValue("Token", out var stored));
            Assert.NotEqual("t0ken", stored);
            Assert.True(trigger.GetDecryptedPropertyValue("Token", out var decrypted));
            Assert.Equal("t0ken", decrypted);
            Assert.True(trigger.GetProtectedPropertyValue("Token", out var masked));
            Assert.Equal("**********", masked);
        }
    }
}
