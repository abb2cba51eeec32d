namespace Continua.Stepping.Common
{
    public partial class Message
    {
        public Message(long id, int? parentId, MessageStatusType messageType, string text)
            : this(messageType, text)
        {
            Id = id;
            ParentId = parentId;
        }

        /// <summary>
        /// The sequence number of the message in the build log.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// The message group the message sits in, if any.
        /// </summary>
        public int? ParentId { get; set; }

        public bool AdditionalMessagesExist { get; set; }

        public bool TailCountPlusMessagesExist { get; set; }
    }

    /// <summary>
    /// A message added to the build log since the page last asked, with the row of the log it goes under.
    /// </summary>
    public class NewMessage : Message
    {
        public string ParentRowId { get; set; }

        public System.Guid? ParentItemId { get; set; }
    }

    public class NewMessageGroup : NewMessage
    {
        public MessageGroupType GroupType { get; set; }
    }
}
