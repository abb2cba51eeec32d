// Stand-in for the server core: loads the extension assemblies and keeps the plug-in types they register.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Continua.API.Notifications;
using Continua.API.Server;
using Continua.Server.Notifications;
using Continua.Server.Services;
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
	/// "Extensions" beside the program); the plug-in types each registered, and the server's own, are kept by the
	/// notification side's registry.
	/// </summary>
	public class ExtensionRegistry
	{
		public const string FolderSettingKey = "Continua.Extensions.Folder";

		private readonly List<LoadedExtension> _extensions = new List<LoadedExtension>();

		public static ExtensionRegistry Current { get; } = new ExtensionRegistry();

		/// <summary>
		/// The plug-in types the loaded extensions registered.
		/// </summary>
		public PlugInTypeRegistry PlugIns { get; } = new PlugInTypeRegistry();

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
			// The server's own notification type
			PlugIns.RegisterPlugInType<NotificationPlugIn>(typeof(PrivateMessageNotificationPlugIn));
			PlugIns.RegisterPlugInType<ITemplateProvider>(typeof(PrivateMessageTemplateProvider));
			PlugIns.RegisterPlugInType<NotificationUserPreferencesPlugIn>(typeof(PrivateMessageUserPreferencesPlugIn));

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
						extension.Register(PlugIns);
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
	}
}
