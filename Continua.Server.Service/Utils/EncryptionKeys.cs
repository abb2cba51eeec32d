namespace Continua.Server.Utils
{
	using System;
	using System.Configuration;
	using Continua.Shared.Exceptions;

	/// <summary>
	/// The keys the AppConfigUpdater writes into the program's configuration file: the symmetric key and
	/// vector that protect stored secrets, and the salt of password hashes.
	/// </summary>
	public static class EncryptionKeys
	{
		public const string SymmetricEncryptionKeySetting = "Continua.SymmetricEncryptionKey";
		public const string SymmetricEncryptionVectorSetting = "Continua.SymmetricEncryptionVector";
		public const string HashSaltSetting = "Continua.HashSalt";

		/// <summary>
		/// Checks the three keys; throws when one is missing or is not what the AppConfigUpdater writes.
		/// </summary>
		public static void Initialise()
		{
			CheckKey(SymmetricEncryptionKeySetting, 256);
			CheckKey(SymmetricEncryptionVectorSetting, 16);
			CheckKey(HashSaltSetting, 16);
		}

		private static void CheckKey(string name, int length)
		{
			var value = ConfigurationManager.AppSettings[name];
			if (string.IsNullOrWhiteSpace(value))
			{
				throw new ContinuaException($"The app setting '{name}' is missing from {AppDomain.CurrentDomain.SetupInformation.ConfigurationFile}. Run the AppConfigUpdater on the server executable to create the encryption keys.");
			}

			byte[] key;
			try
			{
				key = Convert.FromBase64String(value);
			}
			catch (FormatException)
			{
				throw new ContinuaException($"The app setting '{name}' is not a Base64 value.");
			}

			if (key.Length != length)
			{
				throw new ContinuaException($"The app setting '{name}' holds {key.Length} bytes instead of {length}.");
			}
		}
	}
}
