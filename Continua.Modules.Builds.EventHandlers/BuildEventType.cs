using Continua.Modules.Builds.API.EventHandlers;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.EventHandlers
{
    /// <summary>
    /// Represents the type of build event.
    /// </summary>
    [System.Serializable]
    public class BuildEventType:Enumeration,IBuildEventType
    {
        /// <summary>
        /// Backing fields stay writable so the parameterless constructor and the setters can fill
        /// an instance, as when a serializer rebuilds one.
        /// </summary>
        private bool _isStageEvent;
        private bool _hasStatus;
        /// <summary>
        /// Only set through the constructor or MessageLocation; with the parameterless constructor
        /// it keeps the enum's default value, not After.
        /// </summary>
        private MessageLocationType _messageLocation;
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildEventType" /> class.
        /// </summary>
        public BuildEventType()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BuildEventType" /> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="name">The name.</param>
        /// <param name="displayName">Display name of the event</param>
        /// <param name="isStageEvent">if set to <c>true</c> the event is a stage event.</param>
        /// <param name="hasStatus">if set to <c>true</c> the event has status.</param>
        /// <param name="messageLocation">The message location</param>
        public BuildEventType(int value, string name, string displayName = null, bool isStageEvent = false, bool hasStatus = false, MessageLocationType messageLocation = MessageLocationType.After)
            : base(value, name, displayName)
        {
            // The constructor's defaults make an event with no stage, no status and messages
            // placed After unless told otherwise.
            _isStageEvent = isStageEvent;
            _hasStatus = hasStatus;
            // Values 0 to 3 use None, the stage events use After, stopping and completion use Top,
            // continuation uses Middle, pending promotion uses Bottom and stage requeue uses
            // Stage.
            _messageLocation = messageLocation;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this event has status.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has status; otherwise, <c>false</c>.
        /// </value>
        public bool HasStatus
        {
            // Only OnStageCompleted and OnBuildCompleted are created with status; handlers can use
            // this to tell outcome events from the rest.
            get { return _hasStatus; }
            // The setter changes only this instance, so setting it on a shared static event
            // changes that event for every caller.
            set { _hasStatus = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is stage event.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is stage event; otherwise, <c>false</c>.
        /// </value>
        public bool IsStageEvent
        {
            // True only for the three events raised per stage: OnBeforeStageStart,
            // OnSendingStageToAgent and OnStageCompleted.
            get { return _isStageEvent; }
            // Writing to a shared static event changes it for every user; build a new instance for
            // other values.
            set { _isStageEvent = value; }
        }

        /// <summary>
        /// Gets or sets the message location.
        /// </summary>
        /// <value>The message location.</value>
        public MessageLocationType MessageLocation
        {
            // Chooses where a handler's messages are placed in the build log relative to the
            // event.
            get { return _messageLocation; }
            // Like the other setters, this changes the shared static instance when used on one of
            // the predefined events.
            set { _messageLocation = value; }
        }

        /// <summary>
        /// Gets a value indicating that build was created.
        /// </summary>
        public static readonly BuildEventType OnBuildCreated = new BuildEventType(0, "OnBuildCreated", null, false, false, MessageLocationType.None);
        /// <summary>
        /// Gets a value indicating that build is about to be queued.
        /// </summary>
        public static readonly BuildEventType OnBeforeBuildQueued = new BuildEventType(1, "OnBeforeBuildQueued", null, false, false, MessageLocationType.None);
        /// <summary>
        /// Gets a value indicating that build is about to be started, either because it has just been queued, or because the system started (may be happening many times).
        /// </summary>
        /// <value>The before build start.</value>
        public static readonly BuildEventType OnBeforeBuildStart = new BuildEventType(2, "OnBeforeBuildStart", null, false, false, MessageLocationType.None);
        /// <summary>
        /// Gets a value indicating that build has started.
        /// </summary>
        public static readonly BuildEventType OnAfterBuildStarted = new BuildEventType(3, "OnAfterBuildStarted", null, false, false, MessageLocationType.None);
        /// <summary>
        /// Gets a value indicating that a stage is about to be started.
        /// </summary>
        public static readonly BuildEventType OnBeforeStageStart = new BuildEventType(4, "OnBeforeStageStart", null, true, false, MessageLocationType.After);
        /// <summary>
        /// Gets a value indicating that a stage is being sent to an agent.
        /// </summary>
        public static readonly BuildEventType OnSendingStageToAgent = new BuildEventType(5, "OnSendingStageToAgent", null, true, false, MessageLocationType.After);
        /// <summary>
        /// Gets a value indicating that a stage has completed.
        /// </summary>
        public static readonly BuildEventType OnStageCompleted = new BuildEventType(6, "OnStageCompleted", null, true, true, MessageLocationType.After);
        /// <summary>
        /// Gets a value indicating the build is pending promotion
        /// </summary>
        public static readonly BuildEventType OnBuildPendingPromotion = new BuildEventType(7, "OnBuildPendingPromotion", null, false, false, MessageLocationType.Bottom);
        /// <summary>
        /// Gets a value indicating that build has been marked for promotion and is about to continue.
        /// </summary>
        public static readonly BuildEventType OnBeforeBuildContinue = new BuildEventType(8, "OnBeforeBuildContinue", null, false, false, MessageLocationType.Middle);
        /// <summary>
        /// Gets a value indicating that build has been promoted and has continued.
        /// </summary>
        public static readonly BuildEventType OnAfterBuildContinued = new BuildEventType(9, "OnAfterBuildContinued", null, false, false, MessageLocationType.Middle);

        /// <summary>
        /// Gets a value indicating all agents on build is about to be stopped.
        /// </summary>
        /// <value>
        /// The on build stopping.
        /// </value>
        public static readonly BuildEventType OnBuildStopping = new BuildEventType(10, "OnBuildStopping", null, false, false, MessageLocationType.Top);
        /// <summary>
        /// Gets a value indicating build has completed.
        /// </summary>
        public static readonly BuildEventType OnBuildCompleted = new BuildEventType(11, "OnBuildCompleted", null, false, true, MessageLocationType.Top);
        /// <summary>
        /// Gets a value indicating that a build stage is about to be requeued.
        /// </summary>
        public static readonly BuildEventType OnBeforeBuildStageRequeued = new BuildEventType(12, "OnBeforeBuildStageRequeued", null, false, false, MessageLocationType.Stage);
    }
}
