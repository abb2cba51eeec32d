using System.ComponentModel;

namespace Continua.API.Notifications
{
    /// <summary>
    /// The types of event that can generate a notification.
    /// </summary>
    public enum NotificationEventType
    {
        /// <summary>
        /// A event not defined.
        /// </summary>
        [Description("Not Defined")]
        NotDefined,

        /// <summary>
        /// A new event log message.
        /// </summary>
        [Description("New Event Log Message")]
        NewEventLogMessage,        
                
        /// <summary>
        /// The user has been created or updated.
        /// </summary>
        [Description("User Updated")]
        UserUpdated,

        /// <summary>
        /// The group has been created or updated.
        /// </summary>
        [Description("Group Updated")]
        GroupUpdated,

        /// <summary>
        /// Role created or updated.
        /// </summary>
        [Description("Role Updated")]
        RoleUpdated,

        /// <summary>
        /// Project created or updated.
        /// </summary>
        [Description("Project Updated")]
        ProjectUpdated,

        /// <summary>
        /// Configuration created or updated.
        /// </summary>
        [Description("Configuration Updated")]
        ConfigurationUpdated,

        /// <summary>
        /// A build has been broken
        /// </summary>
        [Description("Build Broken")]
        BuildBroken,

        /// <summary>
        /// A build has been discarded
        /// </summary>
        [Description("Build Discarded")]
        BuildDiscarded,

        /// <summary>
        /// A build error
        /// </summary>
        [Description("Build Error")]
        BuildError,

        /// <summary>
        /// A Build Failed
        /// </summary>
        [Description("Build Failed")]
        BuildFailed,

        /// <summary>
        /// A Build Fixed
        /// </summary>
        [Description("Build Fixed")]
        BuildFixed,

        /// <summary>
        /// A Build Initialising
        /// </summary>
        [Description("Build Initialising")]
        BuildInit,

        /// <summary>
        /// A Build Queued
        /// </summary>
        [Description("Build Queued")]
        BuildQueued,

        /// <summary>
        /// A build started
        /// </summary>
        [Description("Build Started")]
        BuildStarted,

        /// <summary>
        /// A build stopped
        /// </summary>
        [Description("Build Stopped")]
        BuildStopped,

        /// <summary>
        /// A build succeeded
        /// </summary>
        [Description("Build Success")]
        BuildSuccess,

        /// <summary>
        /// A Build is awaiting promotion to next stage
        /// </summary>
        [Description("Build Awaiting Stage Promotion")]
        BuildAwaitingPromotion,

        /// <summary>
        /// Build stage promotion to next stage completed
        /// </summary>
        [Description("Build Promoted To Next Stage")]
        BuildPromoted,

        /// <summary>
        /// Build stage promotion to next stage was cancelled
        /// </summary>
        [Description("Build Stage Promotion Cancelled")]
        BuildPromotionCancelled,

        /// <summary>
        /// Build stage was requeued
        /// </summary>
        [Description("Build Stage Requeued")]
        BuildStageRequeued,

        /// <summary>
        /// Cleanup was Started
        /// </summary>
        [Description("Cleanup Started")]
        CleanupStarted,

        /// <summary>
        /// Cleanup was Completed
        /// </summary>
        [Description("Cleanup Completed")]
        CleanupCompleted
    }
}
