using System;
using System.Runtime.Serialization;

namespace Continua.API.Exceptions
{
    /// <summary>
    /// Thrown by a plug-in whose settings fail validation; the host catches it as the shared validation exception.
    /// </summary>
    [Serializable]
    public class ValidationException : Shared.Exceptions.ValidationException
    {
        public ValidationException(string message)
            : base(message) { }

        public ValidationException(string message, Exception inner)
            : base(message, inner) { }

        protected ValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
