using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Thrown when a resource a caller names (a repository, a build...) does not exist or can't be used.
    /// </summary>
    [Serializable]
    public class ResourceNotFoundException : ContinuaException
    {
        public ResourceNotFoundException(string message)
            : base(message) { }

        /// <summary>
        /// The message is followed by the key and value that were looked up, e.g. "Repository was not found (RepositoryId '5')".
        /// </summary>
        public ResourceNotFoundException(string message, string key, object value)
            : base(string.Format("{0} ({1} '{2}')", message, key, value))
        {
            Key = key;
            Value = value?.ToString();
        }

        protected ResourceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public string Key { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Thrown when a required argument or setting has no value.
    /// </summary>
    [Serializable]
    public class MissingArgumentException : ContinuaException
    {
        public MissingArgumentException(string argumentName, string message)
            : base(message)
        {
            ArgumentName = argumentName;
        }

        protected MissingArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public string ArgumentName { get; }
    }
}
