/*
 * Exception for repository plug-in failures that can also carry the plug-in's name and its fully
 * qualified type name. Both values survive serialisation: GetObjectData writes them under fixed
 * keys, and the protected constructor reads them back under the same keys.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.API.Repositories
{
    [Serializable]
    public class RepositoryPlugInExecutionException : ContinuaException
    {
        public RepositoryPlugInExecutionException() { }

        public RepositoryPlugInExecutionException(string message)
            : base(message) { }

        /// <summary>
        /// Chains to the message constructor, then records the plug-in identity; the parameterless
        /// and message-only forms leave both names null.
        /// </summary>
        public RepositoryPlugInExecutionException(string message, string plugInName, string fullyQualifiedTypeName)
            : this(message)
        {
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }

        public RepositoryPlugInExecutionException(string message, Exception inner)
            : base(message, inner) { }

        public RepositoryPlugInExecutionException(string message, Exception inner, string plugInName, string fullyQualifiedTypeName)
            : this(message, inner)
        {
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }

        protected RepositoryPlugInExecutionException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) 
        {
            // These key strings must match those written in GetObjectData, or GetString fails
            // during deserialisation.
            PlugInName = info.GetString("PlugInName");
            FullyQualifiedTypeName = info.GetString("FullyQualifiedTypeName");
        }

		public string PlugInName { get; set; }

		public string FullyQualifiedTypeName { get; set; }

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first, so the message and inner exception are kept alongside
            // the two names.
            base.GetObjectData(info, context);

            info.AddValue("PlugInName", PlugInName);
            info.AddValue("FullyQualifiedTypeName", FullyQualifiedTypeName);
        }
    }
}
