/*
 * Supplies the built-in plain-text templates for XMPP notifications; text is the only format
 * offered. GetDefaultTemplate maps each event type to a text in Constants. All build lifecycle
 * events share one generic build template. Configuration, group, event log, project, role, user
 * and cleanup events each get their own. An unknown format, or an event type with no case, gives
 * false and a null template.
 */
using System.Collections.Generic;
using Continua.API.Notifications;

namespace Continua.Notifications.Xmpp
{
    /// <summary>
    /// Supplies the default XMPP templates, plain text only, from the Constants texts.
    /// </summary>
    public class XmppTemplateProvider : ITemplateProvider
    {
        /// <summary>
        /// This key is used in the template list and is the only format GetDefaultTemplate accepts.
        /// The == comparison is ordinal and case-sensitive.
        /// </summary>
        public const string TextMessage = "Text";

        /// <summary>
        /// GetDefaultTemplate checks requested formats against this list, and GetTemplateFormats
        /// hands out the same instance.
        /// </summary>
        public static List<string> TemplateFormats = new List<string> { TextMessage };

        public string GetPluginName()
        {
            return "XMPP";
        }

        private string GetTextTemplate(NotificationEventType eventType)
        {
            switch (eventType)
            {
                // All of these build events share one generic template, so a build event added to
                // this list needs no new text.
                case NotificationEventType.BuildBroken:
                case NotificationEventType.BuildDiscarded:
                case NotificationEventType.BuildError:
                case NotificationEventType.BuildFailed:
                case NotificationEventType.BuildFixed:
                case NotificationEventType.BuildInit:
                case NotificationEventType.BuildQueued:
                case NotificationEventType.BuildStarted:
                case NotificationEventType.BuildStopped:
                case NotificationEventType.BuildSuccess:
                case NotificationEventType.BuildAwaitingPromotion:
                case NotificationEventType.BuildPromoted:
                case NotificationEventType.BuildPromotionCancelled:
                case NotificationEventType.BuildStageRequeued:
                    return Constants.BuildGeneric.Text;
                case NotificationEventType.ConfigurationUpdated:
                    return Constants.ConfigurationUpdated.Text;
                case NotificationEventType.GroupUpdated:
                    return Constants.GroupUpdated.Text;
                case NotificationEventType.NewEventLogMessage:
                    return Constants.NewEventLog.Text;
                case NotificationEventType.ProjectUpdated:
                    return Constants.ProjectUpdated.Text;
                case NotificationEventType.RoleUpdated:
                    return Constants.RoleUpdated.Text;
                case NotificationEventType.UserUpdated:
                    return Constants.UserUpdated.Text;
                case NotificationEventType.CleanupStarted:
                    return Constants.CleanupStarted.Text;
                case NotificationEventType.CleanupCompleted:
                    return Constants.CleanupCompleted.Text;
            }

            // Event types not listed above fall through to null.
            return null;
        }

        public bool GetDefaultTemplate(string templateFormat, NotificationEventType eventType, out string template)
        {
            template = templateFormat == TextMessage ? GetTextTemplate(eventType) : null;
            return template != null;
        }

        public IList<string> GetTemplateFormats()
        {
            // Returns the shared static list itself, so any change a caller makes to it also
            // changes TemplateFormats for every other user.
            return TemplateFormats;
        }
    }
}
