/*
 * Gives validation code the user preferences plugin, the user being validated and a logger.
 */
using Continua.API.PlugIns;

namespace Continua.API.Notifications
{
    public interface INotificationPlugInValidationContext
    {
        INotificationUserPreferencesPlugIn UserPreferencesPlugIn { get; }

        IUser User { get; }

        ISimpleLogger Log { get; }
    }
}
