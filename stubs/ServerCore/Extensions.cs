// Stand-in for the server core: loads the extension assemblies and keeps the plug-in types they register.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Continua.API.Server;
using Continua.Shared.Logging;

namespace Continua.Server.Extensions
{
	public class LoadedExtension
	{
		public IServerExtension Extension { get; set; }

		public Assembly Assembly { get; set; }
	}

	/// <summary>
	/// The extensions found in the extensions folder (the app setting Continua.Extensions.Folder, by default
	/// "Extensions" beside the program) and the plug-in types each registered, by the base type it registered them under.
	/// </summary>
	public class ExtensionRegistry : IServerExtensionLoadContext
	{
		public const string FolderSettingKey = "Continua.Extensions.Folder";

		private readonly List<LoadedExtension> _extensions = new List<LoadedExtension>();
		private readonly List<(Type baseType, Type plugInType, string oldTypeName)> _plugInTypes = new List<(Type, Type, string)>();

		public static ExtensionRegistry Current { get; } = new ExtensionRegistry();

		public IList<LoadedExtension> Extensions
		{
			get
			{
				lock (_extensions)
				{
					return _extensions.ToList();
				}
			}
		}

		public void Load(ILogger log)
		{
			var folder = ConfigurationManager.AppSettings[FolderSettingKey];
			folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "Extensions" : folder);
			if (!Directory.Exists(folder))
			{
				log.Information("Extensions", "There is no extensions folder at {0}.", folder);
				return;
			}

			foreach (var file in Directory.GetFiles(folder, "*.dll"))
			{
				try
				{
					var assembly = Assembly.LoadFrom(file);
					foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IServerExtension).IsAssignableFrom(t)))
					{
						var extension = (IServerExtension)Activator.CreateInstance(type);
						extension.Register(this);
						lock (_extensions)
						{
							_extensions.Add(new LoadedExtension { Extension = extension, Assembly = assembly });
						}
						log.Information("Extensions", "Loaded the extension {0} from {1}.", extension.ExtensionName, file);
					}
				}
				catch (Exception e)
				{
					log.Error("Extensions", "The extension assembly {0} could not be loaded: {1}", file, e.Message);
				}
			}
		}

		/// <summary>
		/// The plug-in types registered under the base type with the given full name.
		/// </summary>
		public IList<Type> GetPlugInTypes(string baseTypeName)
		{
			lock (_plugInTypes)
			{
				return _plugInTypes.Where(t => t.baseType.FullName == baseTypeName && t.oldTypeName == null).Select(t => t.plugInType).ToList();
			}
		}

		public void RegisterPlugInType<TBase>(Type plugInType)
		{
			Register<TBase>(plugInType, null);
		}

		public void RegisterPlugInTypeRename<TBase>(Type plugInType, string oldTypeName)
		{
			Register<TBase>(plugInType, oldTypeName);
		}

		private void Register<TBase>(Type plugInType, string oldTypeName)
		{
			if (!typeof(TBase).IsAssignableFrom(plugInType))
			{
				throw new ArgumentException($"The plug-in type {plugInType.FullName} does not derive from {typeof(TBase).FullName}.");
			}
			lock (_plugInTypes)
			{
				_plugInTypes.Add((typeof(TBase), plugInType, oldTypeName));
			}
		}
	}
}
