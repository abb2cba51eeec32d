using Continua.API.PlugIns;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Interface for a notification user preferences plugin.
    /// </summary>
    public interface INotificationUserPreferencesPlugIn
    {
        /// <summary>
        /// Validate this plugin.
        /// </summary>
        /// <param name="errorMessage">Returns an error message when plugin is not valid.</param>
        /// <returns>True when plugin is valid.</returns>
        bool IsValid(out string errorMessage);
    }
}
