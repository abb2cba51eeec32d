/*
 * Base exception for the program's own errors, marked serializable so instances can cross
 * application domain boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Base of the program's own exceptions.
    /// </summary>
    [Serializable]
    public class ContinuaException : Exception
    {
        public ContinuaException() { }

        public ContinuaException(string message)
            : base(message) { }

        public ContinuaException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Rebuilds the exception during deserialization; each subclass passes its own info here.
        /// </summary>
        protected ContinuaException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
