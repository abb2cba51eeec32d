using System;
using System.ComponentModel;
using System.Web.Configuration;

namespace Continua.Shared.Configuration
{
    public static class ConfigurationUtilities
    {
        /// <summary>
        /// The web application's appSettings value converted to T, or the default when it is missing or not a T.
        /// </summary>
        public static T GetWebAppSettingValueOrDefault<T>(string key, T defaultValue)
        {
            var value = WebConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.Trim());
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
