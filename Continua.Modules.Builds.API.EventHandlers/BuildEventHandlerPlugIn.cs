using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The base class for all of the event handlers. This minimally provides methods that allow an organisation to
    /// define the selectable buildEvents, along with ways to get protected property values, and also the actual
    /// execution of the event handling code.
    /// </summary>
    [Serializable]
    public abstract class BuildEventHandlerPlugIn : IPlugIn, IBuildEventHandler
    {
        /// <summary>
        /// Returns a short description of the configuration of the build item, based on the data provided
        /// </summary>
        /// <returns>A short description</returns>
        public abstract string GetDescription(IBuildEventHandlerDescriptionContext context);

        /// <summary>
        /// Gives the build event handler the chance to present a detailed description for the build events that
        /// trigger actions.
        /// </summary>
        /// <returns>Null if no custom description, otherwise the description to use.</returns>
        public abstract string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context);

        /// <summary>
        /// Gives the build event handler the chance to present a detailed description of what the result of the build
        /// will be set to based on the triggering of this item.
        /// </summary>
        /// <returns>Null if no custom description, otherwise the description to use.</returns>
        public abstract string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context);

        /// <summary>
        /// Sets a protected property to the given value.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // The default declines every write. A subclass that keeps protected values must
            // override this method to accept them.
            return false;
        }

        /// <summary>
        /// Gets the value of a protected property, returning null if no value is available; always mask the value with ***
        /// Override GetEncryptedPropertyValue if you wish to mask existing values
        /// </summary>
        public bool GetProtectedPropertyValue(System.String propertyName, out System.String value)
        {
            // Routes through GetEncryptedPropertyValue, so a subclass that overrides only that
            // method gets masking here for free; this method itself cannot be overridden.
            if (GetEncryptedPropertyValue(propertyName, out var encryptedValue))
            {
                // Masks any non-empty value with a fixed ten-character string, so neither the
                // value nor its length is exposed. An empty or null stored value becomes
                // String.Empty, which lets a caller tell "set but empty" apart from "set".
                value = String.IsNullOrEmpty(encryptedValue) ? String.Empty : "**********";
                return true;
            }

            // Null together with false means no attempt was made to read the property, which
            // differs from an empty value returned with true.
            value = null;
            return false;
        }

        /// <summary>
        /// Gets the encrypted value of a protected property, returning false if no attempt is made to get the value
        /// </summary>
        public virtual System.Boolean GetEncryptedPropertyValue(System.String propertyName, out System.String value)
        {
            // The default reports that nothing was attempted, so both GetProtectedPropertyValue
            // and GetDecryptedPropertyValue return false with a null value until a subclass
            // overrides this.
            value = null;
            return false;
        }

        /// <summary>
        /// Gets the value of a protected property
        /// </summary>
        public bool GetDecryptedPropertyValue(System.String propertyName, out System.String value)
        {
            // Whenever a stored value exists, this returns true even if decryption fails. A caller
            // must not read true as proof that the value was decrypted.
            if (GetEncryptedPropertyValue(propertyName, out var encryptedValue))
            {
                if (String.IsNullOrEmpty(encryptedValue))
                {
                    // An empty or null value skips decryption and is passed through as it is, so
                    // null can come back together with true.
                    value = encryptedValue;
                }
                else if (StringExtensionsUtils.TryDecrypt(encryptedValue, out var decryptedString, out var errorMessage))
                {
                    value = decryptedString;
                }
                else
                {
                    // When decryption fails, the stored text is returned unchanged and the error
                    // message is dropped. A value that was never encrypted therefore reads back as
                    // entered.
                    value = encryptedValue;
                }
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// This method is called after the plugin has been loaded and deserialized
        /// </summary>       
        /// <param name="deserialized">Will be true if the plugin was deserialized</param>
        public virtual void Loaded(Boolean deserialized)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected BuildEventHandlerPlugIn()
        {
            // These defaults wait for the handler, log its messages and do not fail the build on
            // error. The binary deserializer does not run this constructor, so a deserialized
            // instance takes its values from the stored fields.
            WaitForResult = true;
            FailBuildOnError = false;
            LogBuildMessages = true;
        }

        /// <summary>
        /// Validates that the event handler configuration is valid
        /// </summary>
        /// <param name="context"></param>
        public virtual void Validate(IBuildEventHandlerExecutionContext context)
        {
        }

        /// <summary>
        /// When true, the item will wait for a result to be reported by its execution before continuing. The stage will wait until all event handlers have completed.
        /// When false, execution of the rest of the stage will continue whilst the handlers execute.
        /// </summary>
        public virtual System.Boolean WaitForResult { get; set; }

        /// <summary>
        /// When true, errors from this event handler will cause the build to fail. If false, the error will be logged but execution will otherwise be unaffected.
        /// </summary>
        public virtual System.Boolean FailBuildOnError { get; set; }

        /// <summary>
        /// Whether the build event handler will log its build messages
        /// </summary>
        public virtual System.Boolean LogBuildMessages { get; set; }

        /// <summary>
        /// Returns whether this event handler can handle the event
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <returns>Whether this instance handles the build event.</returns>
        public virtual System.Boolean HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // The default handles no event, so a subclass that does not override this method is
            // never executed.
            return false;
        }

        /// <summary>
        /// Returns whether this event handler can handle the result
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <returns>Whether this instance handles the build result.</returns>
        public virtual System.Boolean HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return false;
        }

        /// <summary>
        /// Execute the build event handler
        /// </summary>
        /// <param name="context">A <see cref="IBuildEventHandlerExecutionContext" /> that gives access to this build event handler's execution context.</param>
        /// <param name="buildEventType">The build event to execute the handler for.</param>
        /// <param name="buildEventArgs">Arguments from the build event relevant for execution.</param>
        /// <returns>A <see cref="Result" /> encapsulating the result of the execution.</returns>
        public virtual Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // Reached only if a subclass makes HandlesEvent or HandlesResult return true without
            // overriding Execute. In that case the build sees success.
            return Result.Success;
        }

        /// <summary>
        /// Evaluates what to do when the build event handler returns a certain result.
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <param name="result">The build result returned from the buildEventHandler</param>
        /// <returns>Whether or not the build should be failed when the build event handler returns the specified result.</returns>
        public virtual Boolean CheckFailBuildOnError(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs, Result result)
        {
            // The default ignores the event type and the result and uses the configured flag.
            // Override this method to fail the build only for some results.
            return FailBuildOnError;
        }

        /// <summary>
        /// Evaluates whether or not the build messages of the build event handler should be logged.
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <returns>True iff this instance must output build messages to the log.</returns>
        public virtual Boolean CheckLogBuildMessages(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // The default ignores the event and uses the configured LogBuildMessages flag.
            return LogBuildMessages;
        }

        /// <summary>
        /// Evaluates whether or not the agent should wait for the build event handler before continuing the build
        /// </summary>
        /// <param name="buildEventType">The type of build event occurring.</param>
        /// <param name="buildEventArgs">The build event arguments containing information about the build. Can be null.</param>
        /// <param name="currentStatus">The currentStatus of the build.</param>
        /// <returns>Whether or not the agent should wait for the completion of the handler..</returns>
        public virtual Boolean CheckWaitForResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs, Result currentStatus)
        {
            // The default ignores currentStatus and the event and uses the configured flag.
            // Override this method to decide per event whether the stage should wait.
            return WaitForResult;
        }

        /// <summary>
        /// The serializer calls this private hook after all fields are restored. It forwards to the
        /// virtual OnDeserialized so subclasses can rebuild derived state without attaching their
        /// own attribute.
        /// </summary>
        [OnDeserialized]
        private void Deserialized(StreamingContext streamingContext)
        {
            OnDeserialized();
        }

        /// <summary>
        /// Called on deserialization
        /// </summary>
        public virtual void OnDeserialized()
        {
        }
    }
}
