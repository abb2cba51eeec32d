/*
 * Holds the settings of an XMPP publisher, presented through the PlugInProperty attributes, and
 * turns them into a sender. Validate checks the port, fills Server from XmppId when Server is
 * empty, and lets the validating user's XMPP preferences override the recipient. It then sends one
 * test message through a short-lived XmppSender and converts any failure into a
 * ValidationException. CreateSender passes this instance to XmppNotificationSender, which copies
 * the settings when it is constructed. Password holds the encrypted form and is decrypted only
 * where a client is created.
 */
using System;
using System.Collections.Generic;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.API.PlugIns;
using Continua.API.Extensions;
using Continua.Shared.Utils;
using System.Linq;

namespace Continua.Notifications.Xmpp
{
	/// <summary>
	/// XMPP Notification Support
	/// </summary>
	[Serializable]
	[PlugIn("Publisher", "XMPP", HelpUrl = "https://docs.example/ci/1.0/x/3xMEIz", Deprecated = true, DeprecatedDescription = "Due to difficulties locating an up-to-date and usable XMPP library, this publisher is deprecated and will be removed in a future version.")]
	[PlugInGroupOrder("XMPP", 1)]
	[PlugInGroupOrder("Rooms", 2)]
	[PlugInGroupOrder("Options", 3)]
	public class XmppNotificationPlugIn : NotificationPlugIn
	{
		/// <summary>
		/// These values agree with the Default values declared for Port and AutoStartCompression.
		/// Because AutoStartTLS is true, EncryptionMode reads as Auto_Start_TLS until it is set
		/// explicitly.
		/// </summary>
		public XmppNotificationPlugIn()
		{
			Port = 5222;
            AutoStartTLS = true;
            AutoStartCompression = true;
		}

		public override string GetPluginName()
		{
		    return "XMPP";
		}

        private string _xmppid;

        [PlugInProperty("XMPP", "Username", Order = 1, IsRequired = true, Description = "The XMPP username of the message sender")]
        public string XmppId
        {
            get
            {
                return _xmppid;
            }
            // Clearing the username also clears Password, so a publisher without an id keeps no
            // stored password.
            set
            {
                _xmppid = value;
                if (String.IsNullOrEmpty(value))
                    Password = null;
            }
        }

        [PlugInProperty("XMPP", "Server", IsRequired = true, Order = 2)]
        public string Server { get; set; }

        [PlugInProperty("XMPP", "Password", Order = 3, Type = PlugInPropertyType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// The regex accepts only positive integers, and the 65535 upper bound is enforced in
        /// Validate.
        /// </summary>
        [PlugInProperty("XMPP", "Port", Order = 4, Default = "5222", CustomValidationRegex = "^[1-9][0-9]*$", CustomValidationMessage = " must be a positive integer.", IsRequired = true)]
        public int Port { get; set; }

        /// <summary>
        /// A null array counts as both types enabled in CanSendToChannelOrRoom and CanSendToUsers.
        /// </summary>
        [PlugInProperty("XMPP", "Subscription Types", Type=PlugInPropertyType.MultipleSelection, Order=5, IsRequired = true,
            Default = "UsersAndGroups,Rooms",
            Description = "Specify whether subscriptions can be sent only to users and groups, only to rooms, or to both.",
            ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter))]
        public XmppSubscriptionTypes[] SubscriptionTypesEnabled { get; set; }

        [PlugInProperty("Rooms", "Chat Service Name", Group = "Rooms", Order = 6, Default ="conference", Type=PlugInPropertyType.GeneralTextBox, Description="Name of the group chat service.")]
        [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.Contains, "Rooms")]
        public string GroupChatServiceName { get; set; }

        [PlugInProperty("Rooms", "Default Room", Group="Rooms", Order=7, Type = PlugInPropertyType.GeneralTextBox, Description = "Specify the default room name (or room id) for this publisher. This can be overridden when creating a subscription or in user preferences.")]
        [VisibilityRule("SubscriptionTypesEnabled", PlugInRuleOperator.Contains, "Rooms")]
        public string DefaultRoom { get; set; }

        [PlugInProperty("Options", "Network Host", Group = "Options", Order = 8, Description = "This may be different to the server name with some XMPP services. Leave blank to use server name.")]
        public string NetworkHost { get; set; }

        [PlugInProperty("Options", "Resource Name", Group = "Options", Order=9, Default="Continua CI XMPP Notification Service")]
        public string ResourceName { get; set; }

        /// <summary>
        /// Has no PlugInProperty attribute. It only serves as the fallback for EncryptionMode while
        /// _encryptionMode is unset.
        /// </summary>
        public bool AutoStartTLS { get; set; }

        /// <summary>
        /// Null means the mode was never set, and the getter then derives it.
        /// </summary>
        private XmppEncryptionMode? _encryptionMode;
        [PlugInProperty("Options", "Encryption Mode", Group = "Options", Order = 10, Default = "Auto_Start_TLS", Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public XmppEncryptionMode EncryptionMode
        {
            get
            {
                // When unset, AutoStartTLS true gives Auto_Start_TLS and false gives Plaintext.
                // Once a mode has been set, it wins regardless of AutoStartTLS.
                if (!_encryptionMode.HasValue)
                    return AutoStartTLS ? XmppEncryptionMode.Auto_Start_TLS : XmppEncryptionMode.Plaintext;
                return _encryptionMode.Value;
            }
            set
            {
                _encryptionMode = value;
            }
        }

        [PlugInProperty("Options", "Allow untrusted certificates", Group = "Options", Order = 11, Default = "False", Type = PlugInPropertyType.Boolean)]
        public bool AllowUntrustedCertificates { get; set; }

        [PlugInProperty("Options", "Use plaintext authentication", Group = "Options", Order = 12, Default = "False", Type = PlugInPropertyType.Boolean)]
        public bool PlaintextAuth { get; set; }

        [PlugInProperty("Options", "Start compression on connection if the server supports it", Group = "Options", Order = 13, Default = "True", Type = PlugInPropertyType.Boolean)]
        public bool AutoStartCompression { get; set; }

		/// <summary>
		/// Password is handed out in its stored form. Any other property is resolved by the base
		/// class.
		/// </summary>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals("Password"))
			{
				value = Password; // Password is already encrypted!
				return true;
			}

            return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// The incoming value is plain text and is encrypted before it is stored. This keeps
		/// Password in the encrypted form that GetEncryptedPropertyValue and the Decrypt calls
		/// expect.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("Password"))
			{
				Password = value.Encrypt();
				return true;
			}

            return base.SetProtectedPropertyValue(propertyName, value);
		}

        /// <summary>
        /// Returns true without sending anything when no username is configured, and otherwise
        /// returns the result of the test send. It throws ValidationException for a bad port, a
        /// missing recipient username or server, or any send failure.
        /// </summary>
        public override bool Validate(INotificationPlugInValidationContext context, Guid publisherId, string publisherName)
        {
            string text = "If you can read this, validation for publisher '" + publisherName + "' was successful";

            // Runs before the empty-username return, so an out-of-range port is rejected even when
            // no id is set.
            if (Port < 1 || Port > 65535)
                throw new ValidationException(string.Format("Invalid port number '{0}'.", Port));

            if (String.IsNullOrWhiteSpace(XmppId))
                return true;

            // This changes the publisher itself. XmppId becomes the value SplitOnLastMatch
            // returns, and Server becomes its out value; both are then used to connect.
            if (String.IsNullOrEmpty(Server))
            {
                string server;
                XmppId = XmppId.SplitOnLastMatch("@", out server);
                Server = server;
            }

            // The recipient starts as the sender's own account, so the test message goes to that
            // account unless the user's preferences override it.
            string username = XmppId;
            string server2 = Server;

            if (context.UserPreferencesPlugIn is XmppUserPreferencesPlugIn)
            {
                var xmppIdFromUserPrefs = ((XmppUserPreferencesPlugIn)context.UserPreferencesPlugIn).GetXmppIdForPublisher(publisherId);
                // Each part overrides on its own. A blank username part keeps the publisher's
                // username, and a blank server part keeps the publisher's server.
                if (!String.IsNullOrWhiteSpace(xmppIdFromUserPrefs))
                {
                    string serverFromUserPrefs;
                    var split = xmppIdFromUserPrefs.SplitOnLastMatch("@", out serverFromUserPrefs);
                    if(!String.IsNullOrWhiteSpace(split))
                        username = split;
                    if (!String.IsNullOrWhiteSpace(serverFromUserPrefs))
                        server2 = serverFromUserPrefs;
                }
            }

            if (string.IsNullOrWhiteSpace(username))
                throw new ValidationException("No username was provided");

            if (string.IsNullOrWhiteSpace(server2))
                throw new ValidationException("No server was provided");

            try
            {

                // The using block disposes the test sender after its single message.
                using (var xmppSender = new XmppSender(context.Log))
                {
                    xmppSender.CreateClient(XmppId, Server, Password.Decrypt(), Port, NetworkHost, EncryptionMode, AllowUntrustedCertificates, AutoStartCompression, PlaintextAuth, ResourceName);
                    // Takes the sender's lock, the same way XmppNotificationSender.SendMessage
                    // does.
                    lock (xmppSender.Lock)
                    {
                        var sendResult = xmppSender.SendMessage(username, server2, text, false, null);
                        // A false result with no FirstError is returned as false rather than
                        // thrown.
                        if (!sendResult)
                        {
                            var xmppError = xmppSender.FirstError;
                            if (xmppError != null)
                                throw new ValidationException(xmppError);
                        }

                        return sendResult;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches the ValidationExceptions thrown above and rewraps them, so a
                // FirstError text arrives prefixed with "Failed to send test message to the
                // specified XMPP id: ".
                throw new ValidationException("Failed to send test message to the specified XMPP id: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to the list kept by XmppTemplateProvider.
        /// </summary>
        public override IList<string> GetTemplateFormats()
        {
            return XmppTemplateProvider.TemplateFormats;
        }

		/// <summary>
		/// Nothing needs rebuilding after load.
		/// </summary>
		public override void Loaded(bool deserialized)
        {
            
        }

        /// <summary>
        /// Each call creates a new sender holding a copy of the settings as they are now.
        /// </summary>
        public override NotificationSender CreateSender(Guid publisherId)
        {
            return new XmppNotificationSender(this);
        }

        /// <summary>
        /// Subscriptions name their room in a field called Room, which defaults to DefaultRoom on
        /// GroupChatServiceName. Rooms are allowed when the array is null or contains Rooms.
        /// </summary>
        public override bool CanSendToChannelOrRoom(out string channelFieldName, out string defaultChannel, out string channelServiceName)
        {
            channelFieldName = "Room";
            defaultChannel = DefaultRoom;
            channelServiceName = GroupChatServiceName;
            return SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(XmppSubscriptionTypes.Rooms);
        }

        /// <summary>
        /// Users are allowed when the array is null or contains UsersAndGroups.
        /// </summary>
        public override bool CanSendToUsers()
        {
            return SubscriptionTypesEnabled == null || SubscriptionTypesEnabled.Contains(XmppSubscriptionTypes.UsersAndGroups);
        }

        /// <summary>
        /// For example, Server "myserver" and Port 5222 give "myserver:5222".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", Server, Port);
        }

        /// <summary>
        /// Returns a fixed 100 to the base class.
        /// </summary>
        public override int GetBurstRate()
        {
            return 100;
        }

    }
}
