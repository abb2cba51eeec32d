/*
 * Maps error code strings, in the form the Slack Web API reports them, to readable explanations.
 * They are held in one shared dictionary that is built when the SlackMessages type is initialized.
 * Nothing here calls Slack or decides which code to look up.
 */
using System.Collections.Generic;

namespace Continua.Notifications.Slack
{
    /// <summary>
    /// FullResponseMessages is a public static field that is not readonly, so code elsewhere in the
    /// process can add, change or replace entries for every user of it. Looking up an unlisted code
    /// with the indexer throws KeyNotFoundException, while TryGetValue returns false and sets the
    /// message to null. Keys in the initializer must be distinct, because the collection
    /// initializer calls Add, which throws on a duplicate; that would surface as a
    /// TypeInitializationException on first use. Distinct keys may share a text, as is_archived and
    /// channel_is_archived do.
    /// </summary>
    public static class SlackMessages
    {
        /// <summary>
        /// Lookups match keys exactly. Callers should handle codes that are absent, since not every
        /// possible code is listed.
        /// </summary>
        public static Dictionary<string, string> FullResponseMessages = new Dictionary<string, string>()
        {
            { "channel_not_found", "Value passed for channel was invalid." },
            { "not_in_channel", "Cannot post user messages to a channel they are not in." },
            { "is_archived", "Channel has been archived." },
            { "channel_is_archived", "Channel has been archived." },
            { "msg_too_long", "Message text is too long" },
            { "no_text", "No message text provided" },
            { "too_many_attachments", "Too many attachments were provided with this message. A maximum of 100 attachments are allowed on a message." },
            { "rate_limited", "Application has posted too many messages, read the Rate Limit documentation for more information" },
            { "not_authed", "No authentication token provided." },
            { "invalid_auth", "Invalid authentication token." },
            { "account_inactive", "Authentication token is for a deleted user or workspace." },
            { "invalid_arg_name", "The method was passed an argument whose name falls outside the bounds of accepted or expected values. This includes very long names and names with non-alphanumeric characters other than _. If you get this error, it is typically an indication that you have made a very malformed API call." },
            { "invalid_array_arg", "The method was passed a PHP-style array argument (e.g. with a name like foo[7]). These are never valid with the Slack API." },
            { "invalid_charset", "The method was called via a POST request, but the charset specified in the Content-Type header was invalid. Valid charset names are: utf-8 iso-8859-1." },
            { "invalid_form_data", "The method was called via a POST request with Content-Type application/x-www-form-urlencoded or multipart/form-data, but the form data was either missing or syntactically invalid." },
            { "invalid_post_type", "The method was called via a POST request, but the specified Content-Type was invalid. Valid types are: application/x-www-form-urlencoded multipart/form-data text/plain." },
            { "missing_post_type", "The method was called via a POST request and included a data payload, but the request did not include a Content-Type header." },
            { "team_added_to_org", "The workspace associated with your request is currently undergoing migration to an Enterprise Organization. Web API and other platform operations will be intermittently unavailable until the transition is complete." },
            { "request_timeout", "The method was called via a POST request, but the POST data was either missing or truncated." },
            { "invalid_payload", "The data sent in your request cannot be understood as presented; verify your content body matches your content type and is structurally valid." },
            { "user_not_found", "The user used in your request does not actually exist." },
            { "action_prohibited", "The team associated with your request has some kind of restriction on the webhook posting in this context." },
            { "rollup_error", "The something strange and unusual happened that was likely not your fault at all."},
            { "posting_to_general_channel_denied", "The team associated with your request has some kind of restriction on the webhook posting to this channel."}
        };

    }
}
