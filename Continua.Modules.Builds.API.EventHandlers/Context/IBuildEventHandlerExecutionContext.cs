using Continua.Modules.Builds.Enums;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.Modules.Builds.API.EventHandlers.Context
{
    /// <summary>
    /// Represents the context available during the execution of a build event handler.
    /// </summary>
    public interface IBuildEventHandlerExecutionContext : Shared.Utils.IStoppable
    {
        /// <summary>
        /// Validates that a server variable is valid
        /// </summary>
        /// <param name="variableName"></param>
        void ValidateServerVariable(String variableName);
        
        /// <summary>
        /// Gets the value of a current build variable from the server
        /// </summary>
        /// <param name="name">The name of the variable to get</param>
        /// <returns>The variable value</returns>
        String GetCurrentBuildVariableValue(String name);

        /// <summary>
        /// Gets the value of a current configuration variable from the server
        /// </summary>
        /// <param name="name">The name of the variable to get</param>
        /// <returns>The variable value</returns>
        String GetCurrentConfigurationVariableValue(String name);

        /// <summary>
        /// Loads a variable into the current build.
        /// </summary>
        /// <param name="name">The name of the variable to load</param>
        /// <param name="logWarningIfNotChanged">Whether to log a warning if the variable has not changed</param>
        /// <param name="checkValue">The expected value of the variable</param>
        /// <param name="updateWorkspaceVariables">True if the workspace should be updated with new variable values</param>
        /// <returns>The result</returns>
        Result LoadVariable(String name, Boolean logWarningIfNotChanged, String checkValue, Boolean updateWorkspaceVariables);

        /// <summary>
        /// Persist build event state information by the given key and value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void SetBuildEventState(String name, String value);

        /// <summary>
        /// Sends a log message into the stepping stream associated with the execution.
        /// </summary>
        /// <param name="message">The log message to send.</param>
        void SendLogMessage(Message message);

        /// <summary>
        /// Gets an interface to communicate with the repositories being built.
        /// </summary>
        IBuildEventRepositoryManager RepositoryManager { get; }

        /// <summary>
        /// Gets an interface to communicate with the build.
        /// </summary>
        IBuildEventBuildManager BuildManager { get; }

        /// <summary>
        /// Checks whether a cancelation is requested while executing the build event handler.
        /// </summary>
        /// <remarks>Implementations of <see cref="BuildEventHandlerPlugIn"/> must handle this flag, to avoid hanging builds.</remarks>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Persist build event state information by the given key and value
        /// </summary>
        /// <param name="states">A dictionary of states keyed by their order of execution.</param>
        void SetBuildEventState(Dictionary<String, String> states);

        /// <summary>
        /// Retrieve build event state
        /// </summary>
        /// <param name="key">The key of the state to retrieve</param>
        /// <returns>The persisted string event state, or "null" if no state exists</returns>
        String GetBuildEventState(String key);

        /// <summary>
        /// Gets all build event states for given buildId mapping a build event handler to a list of names
        /// </summary>
        /// <param name="key">The key of the state to retrieve</param>
        /// <returns>List of names of all build event handlers where a named state has been persisted</returns>
        List<String> GetAllBuildEventStatesForBuild(String key);

        /// <summary>
        /// Resets the build event information by the buildId and buildEventHandlerId
        /// </summary>
        void ResetBuildEventState();

        /// <summary>
        /// Retrieve an item from the  build event handler cache by the given key
        /// </summary>
        /// <param name="key">The key to retrieve</param>
        /// <typeparam name="T">The type the cached item to get should be (put and get with the same type)</typeparam>
        /// <param name="cacheDuration">The maximum duration of a cached item for it to be returned. If null, cache never expires.</param>
        T GetItemFromBuildEventHandlerCache<T>(String key = null, TimeSpan? cacheDuration = null);

        /// <summary>
        /// Put an item into the build event handler cache by the given key
        /// </summary>
        /// <param name="item">The item to store in the cache</param>
        /// <param name="key">The key to store the item with</param>
        /// <typeparam name="T">The type the cached item should be (put and get with the same type)</typeparam>
        void StoreItemInBuildEventHandlerCache<T>(T item, String key = null);
        
        /// <summary>
        /// Gets the name of a stage given a stage definition edit identifier
        /// </summary>
        /// <param name="stageDefinitionEditId"></param>
        /// <returns></returns>
        String GetStageName(Guid stageDefinitionEditId);
        
        /// <summary>
        /// Updates the build status
        /// </summary>
        void UpdateBuildStatus(String message, bool completed);

        /// <summary>
        /// Persist a value for a build variable
        /// </summary>
        /// <param name="name">The name of the variable to persist the value to</param>
        /// <param name="logWarningIfNotChanged">Whether to log a warning if the variable has not changed</param>
        /// <param name="checkValue">The expected current value of the build variable</param>
        /// <param name="newValue">The new value for the variable</param>
        /// <param name="newValueOperation">The operation that determines how <paramref name="newValue"/> is to be used.</param>
        /// <param name="expandNewValue">A flag whether to expand the query expression in the new variable</param>
        /// <param name="updateWorkspaceVariables">True if the workspace should be updated with the new variable values.</param>
        /// <param name="locked">Whether the variable was locked or not.</param>
        /// <param name="lockedMessage">The message returned if the variable could not be updated because it was locked.</param>
        /// <returns>The result of the operation</returns>
        Result PersistVariable(
            String name,
            Boolean logWarningIfNotChanged,
            String checkValue,
            String newValue,
            SetVariableOperation newValueOperation,
            Boolean expandNewValue,
            Boolean updateWorkspaceVariables,
            out bool locked,
            out string lockedMessage);

        /// <summary>
        /// Sets a build variable's value
        /// </summary>
        /// <param name="name">The name of the variable to set the value for</param>
        /// <param name="value">The new value for the variable</param>
        /// <param name="isSecure">Whether the variable has been secured or not</param>
        /// <returns>Success flag</returns>
        bool SetBuildVariableValue(string name, string value, out bool isSecure);
        
        /// <summary>
        /// Gets the path to the build workspace
        /// </summary>
        /// <returns>The path to the build workspace</returns>
        String GetBuildWorkspacePath();
    }
}
