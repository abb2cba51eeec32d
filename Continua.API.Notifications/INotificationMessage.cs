using System;
using System.Collections.Generic;

namespace Continua.API.Notifications
{
    /// <summary>
    /// An individual message to be converted into a notification to be sent by a notification plugin. 
    ///
    /// The message contains special elements that determines which users should receive the notification.
	/// This is on top of the user subscriptions settings
    ///   - Channel It is used to filter users by the automatically monitored channel names by plugin name (channelServiceName, channelOrRoom)
	///   - PublisherName is used to lookup the target users to notify from the published database.
	///   - TemplateFormat is used to lookup the appropriate notification templates from the http://{testadmin}/{comms_path}/api/message/templates
	/// The model is a custom adhoc DotLiquid model that is used generate the message
	/// A message can also be specifically targeted to user
    /// </summary>
    public interface INotificationMessage
    {
        /// <summary>
        /// Plugin name to identify the specifc channel types for this message
        /// For example, from the Slack publisher we would be able to use "Slack.API" from the overrides.
        /// The channel name of the Slack in CiManager, may be different... eg "Building Builders"
        /// </summary>
        string ChannelServiceName { get; set; }

        /// <summary>
        /// Html formatted message.
        /// </summary>
        string HtmlBody { get; set; }

        /// <summary>
        /// Plain text formatted message.
        /// </summary>
        string PlainBody { get; set; }

        /// <summary>
        /// Message subject.
        /// </summary>
        string Subject { get; set; }

        /// <summary>
        /// Time recorded when the message was created.
        /// </summary>
        DateTime CreatedTime { get; set; }

        /// <summary>
        /// Channel name where the notification is to be sent.
        ///
        /// This can be null for publishers like email by user that can use the user's private email address. 
        /// </summary>
        string ChannelOrRoom { get; set; }

        /// <summary>
        /// Name of the publisher that created this message.
        /// </summary>
        string PublisherName { get; }

        /// <summary>
        /// The publisher id that created this message.
        /// </summary>
        Guid PublisherId { get; }

        /// <summary>
        /// The InContinua model used to generate this message.
        /// </summary>
        INotificationModel Model { get; set; }

        /// <summary>
        /// The last time Continua attempted to sent this notification.
        /// </summary>
        DateTime LastAttemptTime { get; set; }

        /// <summary>
        /// Key/value = TemplateFormat/ContentOfTemplate.
        /// 
        /// i.e.
        /// "InContinua.Html" -> "<html><body>Hello {{ user_name }} Build {{ build.build_name }} just finished.<br />{{ build.log_text }}</body></html>"
        /// "InContinua.Plain" -> "Hello {{ user_name }} Build {{ build.build_name }} just finished.{{ build.log_text }}"
        /// "Slack" -> "Hello {{ user_name }} Build {{ build.build_name }} just finished.*{{ build.log_text }}*"
        /// </summary>
        IDictionary<string, string> Templates { get; set; }

        /// <summary>
        /// User to be notified.
        /// This overrides the publisherName, channelOrRoom information
        /// </summary>
        IUser User { get; set; }
    }
}
