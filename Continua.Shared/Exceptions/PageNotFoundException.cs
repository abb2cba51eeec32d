using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Thrown for a URL that leads to no page; the message is the URL.
    /// </summary>
    [Serializable]
    public class PageNotFoundException : ContinuaException
    {
        public PageNotFoundException(string url)
            : base(url) { }

        protected PageNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
