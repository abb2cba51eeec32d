using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The interface that implements the actual behaviour of a build event
    /// </summary>
    public interface IBuildEventHandler
    {
        /// <summary>
        /// Returns whether this event handler can handle the event
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <returns>Whether this instance handles the build event.</returns>
        System.Boolean HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs);

        /// <summary>
        /// Returns whether this event handler can handle the result
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <returns>Whether this instance handles the build result.</returns>
        System.Boolean HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs);

        /// <summary>
        /// Execute the build event handler
        /// </summary>
        /// <param name="context">A <see cref="IBuildEventHandlerExecutionContext" /> that gives access to this build event handler's execution context.</param>
        /// <param name="buildEventType">The build event to execute the handler for.</param>
        /// <param name="buildEventArgs">Arguments from the build event relevant for execution.</param>
        /// <returns>A <see cref="Result" /> encapsulating the result of the execution.</returns>
        Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs);

        /// <summary>
        /// Validates that the event handler configuration is valid
        /// </summary>
        /// <param name="context">A <see cref="IBuildEventHandlerExecutionContext" /> that gives access to this build event handler's execution context.</param>
        void Validate (IBuildEventHandlerExecutionContext context);
    }
}
