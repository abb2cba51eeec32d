/*
 * Holds one private message for display: id, sender, subject, body, sent time as text with a
 * summary, whether it has been viewed, and its message type.
 */
using System;
using Continua.Common.PrivateMessages;

namespace Continua.Web.Models
{
    public class PrivateMessageModel
    {
        public Guid Id { get; set; }
        public string Sender { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string SentClientTime { get; set; }
        public string SentSummary { get; set; }
        public bool Viewed { get; set; }
        public PrivateMessageType Type { get; set; }
    }
}
