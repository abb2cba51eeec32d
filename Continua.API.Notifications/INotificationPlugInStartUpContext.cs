/*
 * Supplies a notification plugin with a logger during start-up.
 */
using Continua.API.PlugIns;

namespace Continua.API.Notifications
{
    public interface INotificationPlugInStartUpContext
    {
        ISimpleLogger Log { get; }
    }
}
