// Part of the server stand-in (stubs/ServerCore.Notifications): the load context the notification extensions
// register their plug-in types with, and the loading of the extensions from their assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.API.Server;

namespace Continua.Server.Notifications
{
	/// <summary>
	/// The plug-in types each loaded extension registered, by the base type it registered them under.
	/// </summary>
	public class PlugInTypeRegistry : IServerExtensionLoadContext
	{
		private readonly List<KeyValuePair<Type, Type>> _plugInTypes = new List<KeyValuePair<Type, Type>>();

		/// <summary>
		/// Creates each IServerExtension class of the assembly and lets it register its plug-in types.
		/// </summary>
		public void Load(Assembly assembly)
		{
			foreach (var type in assembly.GetTypes().Where(t => typeof(IServerExtension).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
			{
				var extension = (IServerExtension)Activator.CreateInstance(type);
				extension.Register(this);
			}
		}

		public void RegisterPlugInType<TBase>(Type plugInType)
		{
			if (!typeof(TBase).IsAssignableFrom(plugInType))
				throw new ArgumentException($"The plug-in type '{plugInType.FullName}' is not a {typeof(TBase).Name}.");
			if (!_plugInTypes.Any(p => p.Key == typeof(TBase) && p.Value == plugInType))
				_plugInTypes.Add(new KeyValuePair<Type, Type>(typeof(TBase), plugInType));
		}

		/// <summary>
		/// This stand-in keeps no stored plug-ins, so none is loaded under an old type name: the type is registered.
		/// </summary>
		public void RegisterPlugInTypeRename<TBase>(Type plugInType, string oldTypeName)
		{
			RegisterPlugInType<TBase>(plugInType);
		}

		/// <summary>
		/// The types registered under TBase, in the order they were registered.
		/// </summary>
		public IList<Type> GetPlugInTypes<TBase>()
		{
			return _plugInTypes.Where(p => p.Key == typeof(TBase)).Select(p => p.Value).ToList();
		}
	}
}
