/*
 * Sends rendered notifications over XMPP for one publisher, using settings copied from
 * XmppNotificationPlugIn at construction. CreateClient must run first, because it builds the one
 * XmppSender that SendMessage and CloseClient share. It returns false without building one when no
 * XMPP id is set. SendMessage resolves the recipient either as a room named in the message or as
 * the user's own XMPP id from their preferences. It then chooses a body and sends under the
 * sender's lock, reporting a missing recipient or a send error through the result's ErrorMessage.
 */
using System;
using Continua.API.Exceptions;
using Continua.API.Notifications;
using Continua.API.Extensions;

namespace Continua.Notifications.Xmpp
{
    public class XmppNotificationSender : NotificationSender
    {
        private XmppSender _xmppSender;
        private readonly string _xmppId;
        private readonly string _server;
        private readonly string _password;
        private readonly int _port;
        private readonly string _networkHost;
        private readonly bool _allowUntrustedCertificates;
        private readonly XmppEncryptionMode _encryptionMode;
        private readonly bool _autoStartCompression;
        private readonly bool _plainTextAuth;
        private readonly string _resourceName;

        /// <summary>
        /// Given any other plug-in type, every field keeps its default, and CreateClient then
        /// returns false because _xmppId is null.
        /// </summary>
        public XmppNotificationSender(NotificationPlugIn plugIn)
        {
            var xmppPlugIn = plugIn as XmppNotificationPlugIn;
            if (xmppPlugIn == null)
                return;

            _xmppId = xmppPlugIn.XmppId;
            _server = xmppPlugIn.Server;
            _password = xmppPlugIn.Password;
            _port = xmppPlugIn.Port;
            _networkHost = xmppPlugIn.NetworkHost;
            _allowUntrustedCertificates = xmppPlugIn.AllowUntrustedCertificates;
            _encryptionMode = xmppPlugIn.EncryptionMode;
            _autoStartCompression = xmppPlugIn.AutoStartCompression;
            _allowUntrustedCertificates = xmppPlugIn.AllowUntrustedCertificates;
            _plainTextAuth = xmppPlugIn.PlaintextAuth;
            _resourceName = xmppPlugIn.ResourceName;
        }

        /// <summary>
        /// The password is decrypted each time a client is created and is passed straight to
        /// XmppSender.
        /// </summary>
        public override bool CreateClient(INotificationPlugInStartUpContext context)
        {
            if (string.IsNullOrEmpty(_xmppId))
            {
                context.Log.Debug("XMPP Notification Sender", "Attempted to create Jabber client without providing an XMPP id");
                return false;
            }

            _xmppSender = new XmppSender(context.Log);
            _xmppSender.CreateClient(_xmppId, _server, _password.Decrypt(), _port, _networkHost, _encryptionMode, _allowUntrustedCertificates, _autoStartCompression, _plainTextAuth, _resourceName);
            return true;
        }

        public override NotificationSendResult SendMessage(INotificationPlugInExecutionContext context, INotificationMessage message)
        {
            string channelServiceName = null;
            var result = new NotificationSendResult();

            var username = message.User == null ? message.ChannelOrRoom : null;
            bool isRoomId;
            string server;
            // With no user, ChannelOrRoom is a room id on the publisher's own server. With a user,
            // the recipient comes from that user's preferences and is split into username and
            // server.
            if (message.User == null)
            {
                username = message.ChannelOrRoom;
                if (String.IsNullOrWhiteSpace(username))
                {
                    result.ErrorMessage = "Could not send XMPP message as no XMPP username or room was supplied";
                    return result;
                }

                isRoomId = true;
                channelServiceName = message?.ChannelServiceName;
                server = _server;
            }
            else
            {
                var xmppUserPreferencesPlugIn = context.UserPreferencesPlugIn as XmppUserPreferencesPlugIn;
                if (xmppUserPreferencesPlugIn == null)
                {
                    result.ErrorMessage = "Error sending XMPP message to '" + message.User.UserName + "' as the user preferences plug-in could not be found.";
                    return result;
                }
                // The lookup is keyed by publisher, so one user can use different ids for
                // different publishers.
                var xmppId = xmppUserPreferencesPlugIn.GetXmppIdForPublisher(message.PublisherId);
                if (String.IsNullOrWhiteSpace(xmppId))
                {
                    result.ErrorMessage = "Could not send XMPP message to '" + message.User.UserName + "' as no XMPP username was supplied";
                    return result;
                }

                username = xmppId.SplitOnLastMatch("@", out server);
                isRoomId = false;
            }

            // The body is chosen in order: a non-empty PlainBody, then the "Text" template
            // rendered with the model, then a diagnostic text. For example, a model named X with
            // no "Text" template, sent to user bob, gives "Template not found for model 'X' when
            // sending XMPP message to 'bob'".
            string body = null;

            if (!String.IsNullOrEmpty(message.PlainBody))
                body = message.PlainBody;

            if (body == null && message.Model != null && message.Templates.ContainsKey("Text"))
                body = context.GenerateMessage(message.Templates["Text"], message.Model, null);

            if (body == null)
            {
                body = message.Model == null ? "Model not supplied" : "Template not found for model '" + message.Model.Name + "'";
                body += " when sending XMPP message to '" + (message.User?.UserName ?? message.ChannelOrRoom ?? "Unknown user") + "'";
            }

            try
            {
                context.Log.Debug("XMPP Notification Sender", "Sending XMPP message '" + body + "' to '" + username + "'");

                // The lock serializes use of the shared XmppSender, so the errors and Retry read
                // below belong to this send.
                lock (_xmppSender.Lock)
                {

                    if (!_xmppSender.SendMessage(username, server, body, isRoomId, channelServiceName))
                    {
                        var errors = _xmppSender.GetErrors();

                        result.ErrorMessage = "Error sending XMPP message '" + body + "' to '" + username + "@" + server + "'" + errors;
                        // Retry is copied from the sender. The exception path leaves Retry at its
                        // default.
                        result.Retry = _xmppSender.Retry;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error sending XMPP message '" + body + "' to '" + username + "@" + server + "': " + ex.Message;
                return result;
            }
            finally
            {
                // Errors are cleared after every attempt, so the next message's error report
                // starts empty.
                _xmppSender.ClearErrors();
            }

            context.Log.Debug("XMPP Notification Sender", "XMPP notification sent");
            result.Success = true;
            return result;
        }

        /// <summary>
        /// The null-conditional call lets CloseClient run even when CreateClient returned false.
        /// </summary>
        public override void CloseClient()
        {
            _xmppSender?.Dispose();
        }
    }
}
