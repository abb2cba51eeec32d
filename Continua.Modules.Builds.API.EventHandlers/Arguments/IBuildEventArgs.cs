using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.EventHandlers.Arguments
{
    /// <summary>
    /// Contains all information from a build event.
    /// </summary>
    public interface IBuildEventArgs
    {
        /// <summary>
        /// The unique ID of the build in relation to which the build event handler is being executed.
        /// </summary>
        System.Int32 BuildId { get; set; }

        /// <summary>
        /// Results of executing build are cached sequentially for as long as the ResultCacheWindow lasts.
        /// To continually refresh the value, the build event handler simply needs to submit a new value before the previous value expires.
        /// If there is no CurrentResult (for the first result or if it has expired), the CurrentResult will be <see cref="Result.Success" />.
        /// </summary>
        Result CurrentResult { get; set; }

        /// <summary>
        /// Since a stage event may be triggered by any type of handler, the name of stage triggering the event is available here:
        /// </summary>
        string RelatedStageName { get; set; }
    }
}
