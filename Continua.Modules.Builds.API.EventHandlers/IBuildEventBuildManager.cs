using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Querying;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Represents the operations available for interacting with a build from a build event.
    /// </summary>
    public interface IBuildEventBuildManager
    {
        /// <summary>
        /// Get build information by id.
        /// </summary>
        /// <param name="buildId">The id of the build for which to retrieve the
        /// build information.</param>
        /// <returns>The build information.</returns>
        IBuildInformation GetBuildInformation(Int32 buildId);

        /// <summary>
        /// Gets the value of a current build variable from the server
        /// </summary>
        /// <param name="steppingLog">The stepping log to log to</param>
        /// <param name="buildId">The build id</param>
        /// <param name="name">The name of the variable to get</param>
        /// <returns>The variable value</returns>
        String GetCurrentBuildVariableValue(ISteppingLog steppingLog, Int32 buildId, String name);

        /// <summary>
        /// Loads a variable into the current build.
        /// </summary>
        /// <param name="steppingLog">The stepping log to log to.</param>
        /// <param name="buildId">The build id</param>
        /// <param name="name">The name of the variable to load</param>
        /// <param name="logWarningIfNotChanged">Whether a warning should be logged if the variable has not changed.</param>
        /// <param name="checkValue">The expected value of the variable</param>
        /// <param name="updateWorkspaceVariables">True if the workspace should be updated with the new variable value(s).</param>
        /// <returns>The result.</returns>
        Result LoadVariable(ISteppingLog steppingLog, Int32 buildId, String name, Boolean logWarningIfNotChanged, String checkValue,
            Boolean updateWorkspaceVariables);

        /// <summary>
        /// Gets the path to the build workspace (in file URI format)
        /// </summary>
        /// <param name="buildId">The build id</param>
        /// <returns>The path to the build workspace (in file URI format)</returns>
        String GetBuildWorkspacePathById(Int32 buildId);

        /// <summary>
        /// Checks whether the stage with the given source stage definition appears before the stage with the given destination stage definition.
        /// </summary>
        /// <param name="firstStageId">The first stage.</param>
        /// <param name="secondStageId">The second stage.</param>
        /// <returns>True if the first stage appears before the second stage.</returns>
        bool CheckStageOrder(Guid firstStageId, Guid secondStageId);

        /// <summary>
        /// Retrieves a build by its ID.
        /// </summary>
        /// <param name="buildId">The ID of the build.</param>
        /// <returns>The build corresponding with the ID, or null if the ID is not known.</returns>
        IBuildInfo GetBuildById(Int32 buildId);

        /// <summary>
        /// Expand a query expression.
        /// </summary>
        /// <param name="buildId">The build id to use.</param>
        /// <param name="expression">The expression to expand.</param>
        /// <param name="throwOnError">Whether an error should be propagated in case of error.</param>
        /// <returns>The result.</returns>
        String ExpandQueryExpressionForBuild(Int32 buildId, String expression, Boolean throwOnError = true);
        
        /// <summary>
        /// Expand a query expression and return a masked string
        /// </summary>
        /// <param name="buildId">The build id to use</param>
        /// <param name="expression">The expression to expand</param>
        /// <param name="propertyName">The property name (used for error feedback)</param>
        /// <param name="throwOnError">Whether an error should be propagated in case of error.</param>
        /// <param name="expressionEscapeFunction">An expression escape function</param>
        /// <returns>The result</returns>
        MaskedString ExpandQueryExpressionForBuildWithMask(Int32 buildId, String expression, String propertyName = null, Boolean throwOnError = true, Func<String, String> expressionEscapeFunction = null);

        /// <summary>
        /// Create a configuration/compile time query expansion engine for the configuration
        /// </summary>
        /// <param name="configurationId">The id of the configuration</param>
        /// <returns>A query expansion engine suited for query expansion at configuration/compile time</returns>
        QueryExpansionEngine GetDesignTimeQueryExpansionEngine(Guid configurationId);

        /// <summary>
        /// Send a build log message.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="log">The log to log to.</param>
        void SendLogMessage(Message message, ISteppingLog log);

        /// <summary>
        /// Returns a list of repositories enabled for the current build
        /// </summary>
        IList<IRepositoryInfo> GetEnabledBuildRepositories(Int32 buildId);

        /// <summary>
        /// Set the persisted build event state information of the build with the given id for the specific build event handler
        /// </summary>
        /// <param name="buildId">The id of the build</param>
        /// <param name="buildEventHandlerId">The id of the given build event handler</param>
        /// <param name="states">A dictionary of states keyed by their order of execution.</param>
        void SetBuildEventState(Int32 buildId, Guid buildEventHandlerId, Dictionary<String, String> states);

        /// <summary>
        /// Retrieve build event state
        /// </summary>
        /// <param name="buildId">The id of the build</param>
        /// <param name="buildEventHandlerId">The id of the given build event handler</param>
        /// <param name="key">The key of the state to retrieve</param>
        /// <returns>The persisted string event state, or "null" if no state exists</returns>
        String GetBuildEventState(Int32 buildId, Guid buildEventHandlerId, String key);

        /// <summary>
        /// Resets the build event information by the buildId and buildEventHandlerId
        /// </summary>
        /// <param name="buildId">The id of the build</param>
        /// <param name="buildEventHandlerId">The id of the given build event handler</param>
        void ResetBuildEventState(Int32 buildId, Guid buildEventHandlerId);

        /// <summary>
        /// Updates the build status
        /// </summary>
        void UpdateBuildStatus(Int32 buildId, LogAction action, String message, Boolean completed);

        /// <summary>
        /// Gets all build event states for given buildId mapping a build event handler to a list of names
        /// </summary>
        /// <param name="buildId">The id of the build</param>
        /// <param name="key">The key of the state to retrieve</param>
        /// <returns>List of names of all build event handlers where a named state has been persisted</returns>
        List<String> GetAllBuildEventStatesForBuild(Int32 buildId, String key);

        /// <summary>
        /// Persist a value for a build variable
        /// </summary>
        /// <param name="steppingLog">The stepping log</param>
        /// <param name="buildId">The build id</param>
        /// <param name="name">The name of the variable</param>
        /// <param name="failIfNotChanged">Whether we should fail if the variable has not changed</param>
        /// <param name="checkValue">The expected current value of the build variable</param>
        /// <param name="newValue">The new value for the variable</param>
        /// <param name="variableUpdateOperation">The way that the variable should be updated</param>
        /// <param name="updateWorkspaceVariables">Whether the existing variables within the workspace context should be updated with the new variable value(s).</param>
        /// <param name="locked">Whether the variable was locked or not.</param>
        /// <param name="lockedMessage">The message returned if the variable could not be updated because it was locked.</param>
        /// <returns>The result</returns>
        Result PersistVariable(
            ISteppingLog steppingLog,
            Int32 buildId,
            String name,
            Boolean failIfNotChanged,
            String checkValue,
            String newValue, 
            SetVariableOperation variableUpdateOperation, 
            Boolean updateWorkspaceVariables,
            out Boolean locked,
            out String lockedMessage);

        /// <summary>
        /// Gets the value of a current configuration variable from the server
        /// </summary>
        /// <param name="steppingLog">The stepping log to log to</param>
        /// <param name="buildId">The build id</param>
        /// <param name="name">The name of the variable to get</param>
        /// <returns>The variable value</returns>
        String GetCurrentConfigurationVariableValue(ISteppingLog steppingLog, Int32 buildId, String name);

        /// <summary>
        /// Get artifacts matching one or more Ant style name patterns.
        /// </summary>
        /// <param name="patterns">The patterns.</param>
        /// <param name="buildId">The build id.</param>
        /// <returns>The relative file paths of the found artifacts.</returns>
        IEnumerable<String> GetArtifactsMatchingPatterns(IEnumerable<String> patterns, Int32 buildId);

        /// <summary>
        /// Sets a build variable's value
        /// </summary>
        /// <param name="steppingLog">The stepping log to log to</param>
        /// <param name="buildId">The build id</param>
        /// <param name="name">The name of the variable</param>
        /// <param name="value">The value of the variable</param>
        /// <param name="isSecure">Out parameter to indicate if the variable is secured or not</param>
        /// <returns>Success flag</returns>
        bool SetBuildVariableValue(ISteppingLog steppingLog, Int32 buildId, string name, string value, out bool isSecure);
    }
}
