/*
 * Reads the server's database and endpoint settings from the program's configuration file once, on
 * the first use of Current, and keeps them in two plain setting objects. The private constructor
 * does all the reading, so every caller shares one snapshot, and edits made to the file afterwards
 * are not seen. A missing boolean setting reads as false and a missing port as
 * ServiceEndpoints.DefaultPort. Malformed values throw ConfigurationErrorsException from the first
 * access to Current.
 */
namespace Continua.Shared.Configuration
{
	using System;
	using System.Configuration;
	using Continua.Shared.WCF.Client;

	/// <summary>
	/// The server's settings, read from the program's configuration file: the connection string named
	/// "Continua", and the app settings Continua.Database.Dialect, Continua.Database.AutoMigrate and
	/// Continua.Endpoints.Port.
	/// </summary>
	public class AppConfig
	{
		public const string ConnectionStringName = "Continua";
		public const string DialectSettingKey = "Continua.Database.Dialect";
		public const string AutoMigrateSettingKey = "Continua.Database.AutoMigrate";

		/// <summary>
		/// Lazy's default mode lets only one thread run the constructor, even when several threads
		/// first touch Current at the same time.
		/// </summary>
		private static readonly Lazy<AppConfig> _current = new Lazy<AppConfig>(() => new AppConfig());

		private AppConfig()
		{
			// An absent entry gives null here, so ConnectionString ends up null instead of
			// throwing.
			var connectionString = ConfigurationManager.ConnectionStrings[ConnectionStringName];
			Database = new DatabaseConfig
			{
				ConnectionString = connectionString?.ConnectionString,
				Dialect = ConfigurationManager.AppSettings[DialectSettingKey],
				AutoMigrate = ReadBoolean(AutoMigrateSettingKey)
			};
			Endpoints = new EndpointsConfig { Port = ReadPort() };
		}

		public static AppConfig Current
		{
			get { return _current.Value; }
		}

		public DatabaseConfig Database { get; private set; }

		public EndpointsConfig Endpoints { get; private set; }

		private static bool ReadBoolean(string key)
		{
			var value = ConfigurationManager.AppSettings[key];
			bool result;
			if (string.IsNullOrEmpty(value))
			{
				// Absent or empty means false, so the setting can be left out of the file.
				return false;
			}
			if (!bool.TryParse(value, out result))
			{
				throw new ConfigurationErrorsException($"The app setting '{key}' must be true or false, not '{value}'.");
			}
			return result;
		}

		private static int ReadPort()
		{
			var value = ConfigurationManager.AppSettings[ServiceEndpoints.PortSettingKey];
			int port;
			if (string.IsNullOrEmpty(value))
			{
				return ServiceEndpoints.DefaultPort;
			}
			// Accepts 1 to 65535: "8080" gives 8080, while "0", "70000" or "abc" throw.
			if (!int.TryParse(value, out port) || port <= 0 || port > 65535)
			{
				throw new ConfigurationErrorsException($"The app setting '{ServiceEndpoints.PortSettingKey}' must be a port number, not '{value}'.");
			}
			return port;
		}
	}

	public class DatabaseConfig
	{
		public string ConnectionString { get; set; }

		public string Dialect { get; set; }

		public bool AutoMigrate { get; set; }
	}

	public class EndpointsConfig
	{
		public int Port { get; set; }
	}
}
