using System;

namespace Continua.API.Server
{
    /// <summary>
    /// An extension assembly's entry point: the server finds the classes that implement it and calls Register.
    /// </summary>
    public interface IServerExtension
    {
        void Register(IServerExtensionLoadContext context);

        string ExtensionName { get; }

        string ExtensionDescription { get; }

        string ExtensionAuthor { get; }

        bool IsDeprecated { get; }
    }

    /// <summary>
    /// Lets an extension register its plug-in types with the server.
    /// </summary>
    public interface IServerExtensionLoadContext
    {
        /// <summary>
        /// Registers a plug-in type that derives from or implements TBase.
        /// </summary>
        void RegisterPlugInType<TBase>(Type plugInType);

        /// <summary>
        /// Registers a plug-in type that plug-ins stored under an older type name are loaded as.
        /// </summary>
        void RegisterPlugInTypeRename<TBase>(Type plugInType, string oldTypeName);
    }
}
