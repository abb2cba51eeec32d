/*
 * Maps each notification event type to a default template in one of two formats.
 * GetDefaultTemplate picks the plain text or HTML builder by the format string, and each builder
 * switches on the event type. A null from either builder means there is no default, which
 * GetDefaultTemplate reports as false. The HTML builder reuses the plain text for every event that
 * has no HTML layout of its own.
 */
using System.Collections.Generic;
using Continua.API.Notifications;

namespace Continua.Notifications.Email
{
    /// <summary>
    /// Supplies the default email templates for each event type, as plain text and as HTML, in
    /// Liquid syntax. The sender reads the "Plain Text" template always and the "Html" template
    /// for users who chose HTML.
    /// </summary>
    public class EmailTemplateProvider : ITemplateProvider
    {
        /// <summary>
        /// These strings are the format keys that GetDefaultTemplate switches on, compared exactly
        /// and with case, so 'html' finds no template.
        /// </summary>
        public const string PlainTextMessage = "Plain Text";
        public const string HtmlMessage = "Html";

        /// <summary>
        /// GetDefaultTemplate checks requested formats against this list, and GetTemplateFormats
        /// hands out the same instance.
        /// </summary>
        public static List<string> TemplateFormats = new List<string> { PlainTextMessage, HtmlMessage };

        public string GetPluginName()
        {
            return "Email";
        }

        /// <summary>
        /// Returns null for any event type not listed here, which GetDefaultTemplate turns into
        /// false.
        /// </summary>
        private string GetPlainTextTemplate(NotificationEventType eventType)
        {
            switch (eventType)
            {
                // All fourteen build events share one message, which differs between them only
                // through the model values such as {{Name}} and {{Version}}.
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
                    // The verbatim string keeps its line break, so the build URL is printed on a
                    // second line of the message.
                    return @"Build '{{Version}}' of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of {{Name}}
{{BuildUrl}}";

                case NotificationEventType.ConfigurationUpdated:
                    // The description line appears only when Description is neither null nor
                    // empty; doubled quotes are the verbatim-string form of one quote. The
                    // downcase filter lowers ChangeType, so 'Created' prints as 'created'.
                    return @"Configuration '{{Project.Name}}:{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Configuration Description: {{Description}}{% endif %}";

                case NotificationEventType.GroupUpdated:
                    // Here the line breaks sit inside the if blocks, so a skipped description or
                    // member list leaves no empty line; members are listed only when MemberCount
                    // is above zero.
                    return @"Group '{{DisplayName}}' has been {{ChangeType | downcase}}.{% if Description != null and Description != """" %}
Group Description: {{Description}}.{% endif %}
Number of Members: {{MemberCount}}{% if MemberCount > 0 %}
Members: {{MemberList}}{% endif %}";

                case NotificationEventType.NewEventLogMessage:
                    return @"A new event has been added to the event log: {{Detail}}";

                case NotificationEventType.ProjectUpdated:
                    return @"Project '{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Project Description: {{Description}}{% endif %}";

                case NotificationEventType.RoleUpdated:
                    return @"Role '{{DisplayName}}' has been {{ChangeType | downcase}}.
{% if Description != null and Description != """" %}Role Description: {{Description}}{% endif %}";

                case NotificationEventType.UserUpdated:
                    return @"User {{UserName}} has been {{ChangeType | downcase}}.
First Name: {{FirstName}}
Last Name: {{LastName}}
Email: {{Email}}";

                case NotificationEventType.CleanupStarted:
                    // When Aborted is true the sentence says the cleanup was not started and adds
                    // the reason; otherwise it just states the start time, formatted by the date
                    // filter with the pattern "G".
                    return @"Cleanup {{ScopeDescription}} {% if Aborted %}was not {% endif %}started at {{Started | date: ""G""}}{% if Aborted %} because another cleanup process is current running{% endif %}.";

                case NotificationEventType.CleanupCompleted:
                    // Three outcomes are possible: aborted, with the error message on its own
                    // line; completed with errors when Metrics.ErrorsOccurred is true; or
                    // completed successfully. The two metrics lines follow in every case.
                    return @"Cleanup {{ScopeDescription}} {% if Aborted %}aborted due to an unhandled error{% else %}completed{% if Metrics.ErrorsOccurred %} with errors{% else %} successfully{% endif %}{% endif %} at {{Completed | date: ""G""}} after {{Duration}}.{% if Aborted %}
Error message: {{ErrorMessage}}{% endif %}
The cleanup ran on {{Metrics.BuildsToClean}} builds for {{Metrics.ConfigurationsToClean}} out of {{Metrics.TotalNonArchivedConfigurations}} active configurations.
{{Metrics.BuildsCleaned}} builds were removed from the database.";
            }

            return null;
        }

        /// <summary>
        /// Returns null for event types in neither group, just as the plain text builder does.
        /// </summary>
        private string GetHtmlTemplate(NotificationEventType eventType)
        {
            switch (eventType)
            {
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
                    // The build layout links the version, project and configuration to their URLs
                    // and repeats the main values in a two-column table.
                    return @"<html><body>
<p>Build <a href=""{{BuildUrl}}"">{{Version}}</a> of configuration '{{Project.Name}}:{{ConfigName}}' which was started by {{StartedBy}} has a status of <b>{{Name}}</b></p>
<table>
	<tr><td><b>Project:</b></td><td><a href=""{{ProjectUrl}}"">{{Project.Name}}</a></td></tr>
	<tr><td><b>Configuration:</b></td><td><a href=""{{ConfigurationUrl}}"">{{ConfigName}}</a></td></tr>
	<tr><td><b>Status:</b></td><td>{{Name}}</td></tr>
	<tr><td><b>Version:</b></td><td>{{Version}}</td></tr>
	<tr><td><b>Started by:</b></td><td>{{StartedBy}}</td></tr>
</table>
</body></html>";

                // These eight cases are exactly the non-build events that have a plain text
                // template, so the wrapped text here is never null.
                case NotificationEventType.ConfigurationUpdated:
                case NotificationEventType.GroupUpdated:
                case NotificationEventType.ProjectUpdated:
                case NotificationEventType.RoleUpdated:
                case NotificationEventType.UserUpdated:
                case NotificationEventType.NewEventLogMessage:
                case NotificationEventType.CleanupStarted:
                case NotificationEventType.CleanupCompleted:
                    // The other events have no layout of their own: their plain text is shown as
                    // preformatted text.
                    return "<html><body><pre>" + GetPlainTextTemplate(eventType) + "</pre></body></html>";
            }

            return null;
        }

        /// <summary>
        /// An unknown or null format falls to the default branch, which sets template to null and
        /// returns false. A known format returns false only when that event type has no default in
        /// it.
        /// </summary>
        public bool GetDefaultTemplate(string templateFormat, NotificationEventType eventType, out string template)
        {
            switch (templateFormat)
            {
                case PlainTextMessage:
                    template = GetPlainTextTemplate(eventType);
                    break;
                case HtmlMessage:
                    template = GetHtmlTemplate(eventType);
                    break;
                default:
                    template = null;
                    break;
            }

            return template != null;
        }

        /// <summary>
        /// Returns the shared static list itself rather than a copy; adding to it would not make
        /// GetDefaultTemplate accept a new format, because that method switches on the two
        /// constants.
        /// </summary>
        public IList<string> GetTemplateFormats()
        {
            return TemplateFormats;
        }
    }
}
