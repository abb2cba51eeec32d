/*
 * Declares marker interfaces, one per build or stage event, that add no members of their own. The
 * first nine extend IBuildEventArgs and the last four extend IStageEventArgs, so a handler can be
 * typed to one event while still reading the shared base arguments.
 */
namespace Continua.Modules.Builds.API.EventHandlers.Arguments
{
    // The arguments of each build event; the build event type tells which one a handler receives.

    public interface IBuildCreatedEventArgs : IBuildEventArgs { }

    public interface IBeforeBuildQueuedEventArgs : IBuildEventArgs { }

    public interface IBeforeBuildStartEventArgs : IBuildEventArgs { }

    public interface IBuildStartedEventArgs : IBuildEventArgs { }

    public interface IBuildPendingPromotionEventArgs : IBuildEventArgs { }

    public interface IBeforeBuildContinueEventArgs : IBuildEventArgs { }

    public interface IBuildContinuedEventArgs : IBuildEventArgs { }

    public interface IBuildStoppingEventArgs : IBuildEventArgs { }

    public interface IBuildCompletedEventArgs : IBuildEventArgs { }

    public interface IBeforeStageStartEventArgs : IStageEventArgs { }

    public interface IStageStartedEventArgs : IStageEventArgs { }

    public interface ISendingStageToAgentEventArgs : IStageEventArgs { }

    public interface IStageCompletedEventArgs : IStageEventArgs { }
}
