using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace AppConfigUpdater
{
  /// <summary>
  ///   Main class for updating app settings in a configuration file.
  /// </summary>
  public static class AppConfigUpdater
  {
    /// <summary>
    ///   Sets and stores cryptographic keys in configuration file.
    /// </summary>
    /// <param name="executableFile">Configuration file path.</param>
    /// <returns>Error message received if any.</returns>
    public static string SetEncryptionKeys(string executableFile)
    {
      // generate random crypto keys (values based on currently best practice)
      var randomNumberGenerator = new RNGCryptoServiceProvider();

      // 16 random bytes encode to a 24-character Base64 string (16 is not a multiple of 3, so the
      // result ends in "==").
      var symmetricEncryptionInitializationVectorBytes = new byte[16];
      randomNumberGenerator.GetBytes(symmetricEncryptionInitializationVectorBytes);
      var symmetricEncryptionInitializationVector = Convert.ToBase64String(symmetricEncryptionInitializationVectorBytes);

      // 256 random bytes encode to 344 Base64 characters; the stored string is that text, not the
      // raw bytes.
      var symmetricEncryptionKeyBytes = new byte[256];
      randomNumberGenerator.GetBytes(symmetricEncryptionKeyBytes);
      var symmetricEncryptionKey = Convert.ToBase64String(symmetricEncryptionKeyBytes);

      var hashSaltBytes = new byte[16];
      randomNumberGenerator.GetBytes(hashSaltBytes);
      var hashSalt = Convert.ToBase64String(hashSaltBytes);

      var errorMessages = new List<string>();

      // save the generated keys only when no previous values are set
      if (!SetAppSettingIfMissing(executableFile, "Continua.SymmetricEncryptionVector", symmetricEncryptionInitializationVector, out string errorMessage))
        errorMessages.Add("An error occurred while saving a new 'Continua.SymmetricEncryptionVector' app setting: " + errorMessage);

      // Each setting is tried on its own: a failure on one still lets the others be saved.
      if (!SetAppSettingIfMissing(executableFile, "Continua.SymmetricEncryptionKey", symmetricEncryptionKey, out errorMessage))
        errorMessages.Add("An error occurred while saving a new 'Continua.SymmetricEncryptionKey' app setting: " + errorMessage);

      if (!SetAppSettingIfMissing(executableFile, "Continua.HashSalt", hashSalt, out errorMessage))
        errorMessages.Add("An error occurred while saving a new 'Continua.HashSalt' app setting: " + errorMessage);

      // Empty string when all three saves succeed; otherwise the messages joined by commas, in the
      // order the settings were tried.
      return string.Join(",", errorMessages);
    }

    /// <summary>
    ///   Sets and stores a configuration parameter if it doesn't exist, or it has an empty value.
    /// </summary>
    /// <typeparam name="T">Data type of the value to set.</typeparam>
    /// <param name="executableFile">Configuration file path.</param>
    /// <param name="name">Configuration parameter name.</param>
    /// <param name="value">Value of the configuration parameter.</param>
    /// <param name="errorMessage">Error message received if any.</param>
    /// <returns>True if no error occurred.</returns>
    public static bool SetAppSettingIfMissing<T>(string executableFile, string name, T value, out string errorMessage)
    {
      errorMessage = null;

      try
      {
        // Opens the .config belonging to the given executable path and throws if it cannot be
        // loaded; the catch below turns that into a false return.
        var configFile = ConfigurationManager.OpenExeConfiguration(executableFile);

        var settings = configFile.AppSettings.Settings;

        var setting = settings[name];

        // if the parameter does not exist
        if (setting == null)
        {
          // A null value leaves a missing setting missing and still counts as success.
          if (value != null) // store the given value
          {
            settings.Add(name, value.ToString());
            // Only changed entries are written, so the rest of the file is left as it was.
            configFile.Save(ConfigurationSaveMode.Modified);
            // Drops the cached section so later reads in this process see the new value.
            ConfigurationManager.RefreshSection("appSettings");
          }
        }
        else
        {
          // A value that is present but whitespace-only is treated as unset and overwritten; any
          // other existing value is kept.
          if (string.IsNullOrWhiteSpace(setting.Value) && value != null) // update it with the new value
          {
            setting.Value = value.ToString();
            configFile.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
          }
        }
      }
      catch (Exception e)
      {
        // Only the outer exception message is kept; inner exceptions are dropped.
        errorMessage = e.Message;
        return false;
      }

      return true;
    }
  }
}
