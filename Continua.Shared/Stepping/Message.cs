using System;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// A message for the build log.
    /// </summary>
    [Serializable]
    public partial class Message
    {
        public Message()
        {
        }

        public Message(MessageStatusType messageType, string text, bool retryRelevant = false)
        {
            MessageType = messageType;
            Text = text;
            RetryRelevant = retryRelevant;
        }

        public Message(MessageStatusType messageType, string format, params object[] args)
            : this(messageType, string.Format(format, args))
        {
        }

        public MessageStatusType MessageType { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Whether the message tells of something that matters when the step is retried.
        /// </summary>
        public bool RetryRelevant { get; set; }

        public override string ToString()
        {
            return MessageType + ": " + Text;
        }
    }

    /// <summary>
    /// A message that opens or closes a group of messages in the build log.
    /// </summary>
    [Serializable]
    public class MessageGroup : Message
    {
        public MessageGroup(MessageGroupType groupType, MessageStatusType messageType, string text = null)
            : base(messageType, text)
        {
            GroupType = groupType;
        }

        public MessageGroupType GroupType { get; set; }
    }

    public enum MessageStatusType
    {
        None,
        Information,
        Success,
        Warning,
        Error,
        Failure,
        Fatal,
        Log,
        Verbose,
        Normal,
        Snip
    }

    public enum MessageGroupType
    {
        NotGrouping,
        Start,
        Finish
    }

    /// <summary>
    /// Where an error message of a build event is placed.
    /// </summary>
    public enum MessageLocationType
    {
        None,
        Top,
        Middle,
        Bottom,
        After,
        Stage
    }

    /// <summary>
    /// The log a step writes its messages to.
    /// </summary>
    public interface ISteppingLog
    {
    }

    /// <summary>
    /// A value together with the form of it that is safe to log (secure variables masked).
    /// </summary>
    [Serializable]
    public class MaskedString
    {
        public string Value { get; set; }

        public string MaskedValue { get; set; }

        public override string ToString()
        {
            return MaskedValue ?? Value;
        }
    }
}
