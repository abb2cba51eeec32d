/*
 * Builds a serializable notice holding a lowercase type name and a message. Unless the caller opts
 * out, the message is HTML-encoded with newlines turned into <br /> tags.
 */
using System.Web;
using System.Runtime.Serialization;
using System;

namespace Continua.Web
{
    [Serializable]
    [DataContract]
    public class Flash
    {
        public Flash(FlashType type, string message, bool htmlEncode)
        {
            Type = type.ToString("g").ToLower();
            Message = htmlEncode ? HttpUtility.HtmlEncode(message).Replace("\n", "<br />") : message;
        }

        /// <summary>
        /// Parameterless constructor for serializers that rebuild the object from its data members.
        /// </summary>
        protected Flash()
        {
        }

        [DataMember(Name = "type", Order = 1)]
        public string Type { get; private set; }

        [DataMember(Name = "message", Order = 2)]
        public string Message { get; private set; }
    }
}
