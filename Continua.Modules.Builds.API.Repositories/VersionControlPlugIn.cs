using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using JetBrains.Annotations;
using System.IO;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Base for plug-ins that drive an external version-control client; the client is located
    /// through a server property collector named by PropertyNamespace.
    /// </summary>
    [Serializable]
    public abstract class VersionControlPlugIn : RepositoryPlugIn
    {
        #region Plug-in properties
            
        /// <summary>
        /// The file name of the version control executable.
        /// </summary>
        [PublicAPI]
        public abstract string ExecutableFileName { get; }

        /// <summary>
        /// The property collector namespace to use for discovering the executable.
        /// i.e. Namespace.Path for counterpart of RepositoryCollector that collects Namespace.Path
        /// </summary>
        [PlugInProperty("Collector", "Using",
                        Order = 999,
                        Description = "Use the executable found by this property collector.",
                        ValueOptionsGetterType = typeof(RepositoryCollectorPropertyValueOptionsGetterType),
                        Type = PlugInPropertyType.GeneralTextBox
            )]
        public virtual string PropertyNamespace { get; set; }

        /// <summary>
        /// A regex pattern that matches a property collector with appropriate Group and Caption for this repo type.
        /// </summary>
        [PublicAPI]
        public virtual string PropertyCollectorPattern => string.Empty;

        #endregion

        /// <summary>
        /// Gets the current-tested IO Handlers for this Repository Plugin.
        /// </summary>
        /// <param name="context">The repository execution context.</param>
        [PublicAPI]
        public virtual ProcessRunnerIOHandler[] GetIOHandlers(IRepositoryExecutionContext context) => null;

        /// <summary>
        /// Obtains the server properties that this repository type depends on.
        /// </summary>
        [PublicAPI]
        public virtual IEnumerable<string> GetRequirements() =>
            new string[]
            {
                PropertyNamespace
            };

        /// <summary>
        /// Escapes the specified output for log.
        /// </summary>
        /// <param name="output">The output.</param>
        protected virtual string EscapeOutputForLog(string output)
        {
            // Password properties are found from the plug-in description, so every property marked
            // Password is masked without listing it here.
            PlugInManager<RepositoryPlugIn> pic = new PlugInManager<RepositoryPlugIn>();
            var repoPlugInPropDescrs = pic.GetPlugInDescriptionFromInstance(this).Properties
                .Where(x => x.Type == PlugInPropertyType.Password);
            foreach (var ppd in repoPlugInPropDescrs)
            {
                // Empty values and the ten-asterisk placeholder are skipped; only a stored
                // encrypted value is decrypted and masked.
                if (pic.GetInstancePropertyValue(this, ppd) is string v && !string.IsNullOrEmpty(v) && v != "**********")
                {
                    // Output holds the plain text, so the stored value must be decrypted before it
                    // can be found and replaced.
                    var d = v.Decrypt();
                    // Each occurrence becomes asterisks of the same length, e.g. a 6-character
                    // password becomes "******".
                    output = output.Replace(d, string.Empty.PadLeft(d.Length, '*'));
                }
            }

            return output;
        }

        /// <summary>
        /// Gets the path of the version control executable based on the server property.
        /// </summary>
        /// <param name="context">Repository execution context.</param>
        protected string GetExePathFromProperty(IRepositoryExecutionContext context)
        {
            // A null PropertyNamespace means the Using field was never chosen, so no server
            // property key can be built.
            if (PropertyNamespace == null)
            {
                throw new PlugInExecutionException("Unable to get path to the version control executable for " +
                                                   GetRepoTypeName() +
                                                   " as the Using field is not defined. Check the repository settings");
            }
            // The key is lower-cased before ".path" is appended, e.g. namespace "Git.Client" looks
            // up "git.client.path".
            var key = PropertyNamespace.ToLower() + ".path";
            if (!context.ServerProperties.TryGetValue(key, out string path))
            {
                throw new PlugInExecutionException("Unable to get path to the version control executable for " +
                                                   GetRepoTypeName() +
                                                   " using the server property collector '" + key + "'. Check that " +
                                                   GetRepoTypeName() +
                                                   " version control client is installed and property collector is searching the correct paths to find the executable.");
            }

            // Path.GetDirectoryName throws on malformed paths; the catch turns that into a message
            // naming the collector key.
            try
            {
                // Only the directory is returned; callers append ExecutableFileName themselves.
                return Path.GetDirectoryName(path);
            }
            catch
            {
                throw new PlugInExecutionException("The path to the version control executable '" + path +
                                                   "' is invalid. Check that the server property collector '" + key +
                                                   "' points to correct executable.");
            }
        }

        /// <summary>
        /// Runs the program using the property collector for the executable directory and throws an exception if the exit was not successful.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="arguments">The escapable collection of arguments.</param>
        /// <param name="workingdirectory">The working directory.</param>
        /// <param name="textToWriteToStdIn">The text to be sent to standard in. Use this if the process is asking for user input.</param>
        /// <param name="timeout_sec">The timeout sec.</param>
        /// <param name="no_output_timeout_sec">The no output timeout sec.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="handleExitCode">The optional delegate to handle unsuccessful exit codes (non-zero)</param>
        /// <param name="allowTermination">Whether to check for a Builds cancel request and terminate. Default is true.</param>
        /// <returns>The process output.</returns>
        /// <exception cref="Continua.Shared.Exceptions.ProcessException">[arguments] Running '[program]' failed with return code [retcode] and error output: '[program error output]'</exception>
        protected virtual string RunProcess(IRepositoryExecutionContext context, ProcessArguments arguments,
            string workingdirectory = null, string textToWriteToStdIn = null, int timeout_sec = -1,
            int no_output_timeout_sec = -1, Encoding encoding = null, Func<int, string, int> handleExitCode = null,
            Dictionary<string, string> environmentVars = null, bool allowTermination = true, string executablePath = null)
        {
            // An explicit executablePath bypasses the property collector entirely.
            if (string.IsNullOrEmpty(executablePath))
            {
                var exepath = GetExePathFromProperty(context);
                // An empty directory means the property was present but blank, which is reported
                // as the tool not being installed.
                if (string.IsNullOrEmpty(exepath))
                    throw new ToolNotFoundException("The property '" + PropertyNamespace +
                                                    "' does not have a value. '" + ExecutableFileName +
                                                    "' might not be installed.");
                executablePath = PathUtilities.Combine(exepath, ExecutableFileName);
            }

            // Checking existence first gives a ToolNotFoundException rather than a less specific
            // process start failure.
            if (!File.Exists(executablePath))
                throw new ToolNotFoundException("Version control executable '" + executablePath +
                                                "' cannot be found.");

            // -1 means "use the repository default", which may itself be -1 for no limit.
            if (timeout_sec == -1)
                timeout_sec = context.RepositoryTimeout;

            int exitCode = -1;
            string output = string.Empty;
            try
            {
                // A null handle means the run cannot be cancelled; this happens when termination
                // is disallowed or the context has no cancel source.
                WaitHandle cancellationHandle = null;
                if (allowTermination && context.CancelTokenSource != null)
                    cancellationHandle = context.CancelTokenSource.Token.WaitHandle;

                exitCode = ProcessRunner.RunProcess(
                    executablePath,
                    arguments,
                    cancellationHandle, 
                    GetIOHandlers(context),
                    out output,
                    workingdirectory,
                    textToWriteToStdIn,
                    timeout_sec,
                    no_output_timeout_sec,
                    encoding,
                    environmentVars,
                    null,
                    false,
                    true,
                    true,
                    Log.Write,
                    null,
                    null);
                // Output is masked before logging so decrypted passwords never reach the debug
                // log.
                Log.Write.Debug("Version Control PlugIn",
                    "Exit code is {0} and output is '{1}' after running program '{2}' with arguments '{3}'.",
                    exitCode, EscapeOutputForLog(output), executablePath, arguments.ToString());
            }
            catch (Exception ex)
            {
                // Output is snipped to keep the exception message bounded; exitCode stays -1 if
                // the runner threw before returning.
                throw new ProcessException($"Running '{executablePath}' with arguments \"{arguments}\" failed and threw exception: \"{ex.Message}\"",
                    ex, exitCode, output.Snip(2000, -1, "… <snip> … "));
            }

            // handleExitCode may map a non-zero code to zero to accept it; when absent the raw
            // code is kept.
            exitCode = handleExitCode?.Invoke(exitCode, output) ?? exitCode;
            if (exitCode != 0)
            {
                // The message text is masked and snipped, while the full unmasked output is still
                // attached to the exception.
                throw new ProcessException($"Running '{executablePath}' with arguments \"{arguments}\" failed with return code {exitCode} and error output: \"{EscapeOutputForLog(output).Snip(2000, -1, "… <snip> … ")}\"", exitCode, output);
            }

            return output;
        }

        /// <summary>
        /// Attempt to run a process without throwing
        /// </summary>
        /// <param name="context">Repository context.</param>
        /// <param name="arguments">The escapable collection of arguments.</param>
        /// <param name="output">Process output or error</param>
        /// <param name="textToWriteToStdIn">The text to be sent to standard in. Use this if the process is asking for user input.</param>
        /// <param name="timeout_sec">The timeout sec.</param>
        /// <param name="no_output_timeout_sec">The no output timeout sec.</param>
        /// <param name="encoding">The output and error encoding.</param>
        /// <param name="workingdirectory">The working directory.</param>
        /// <param name="allowTermination">Whether to check for a Builds cancel request and terminate. Default is true.</param>
        /// <returns>True if the program ran, false otherwise</returns>
        [PublicAPI]
        protected bool TryRunProcess(IRepositoryExecutionContext context, ProcessArguments arguments, out string output,
            string textToWriteToStdIn = null, int timeout_sec = -1, int no_output_timeout_sec = -1, Encoding encoding = null, string workingdirectory = null,
             Dictionary<string, string> environmentVars = null, bool allowTermination = true
            )
        {
            // Unlike RunProcess, a blank property returns false with a message, but a missing
            // executable still throws.
            var exepath = GetExePathFromProperty(context);
            if (string.IsNullOrEmpty(exepath))
            {
                output = "The property '" + PropertyNamespace + "' does not have a value. '" + ExecutableFileName + "' might not be installed.";
                return false;
            }

            if (timeout_sec == -1)
                timeout_sec = context.RepositoryTimeout;

            var executablePath = PathUtilities.Combine(exepath, ExecutableFileName);
            if (!File.Exists(executablePath))
                throw new ToolNotFoundException("Version control executable '" + executablePath + "' cannot be found.");

            WaitHandle cancellationHandle = null;
            if (allowTermination && context.CancelTokenSource != null)
                cancellationHandle = context.CancelTokenSource.Token.WaitHandle;
            // Success means only exit code zero; output is returned to the caller unmasked.
            return ProcessRunner.RunProcess(executablePath, 
                 arguments,
                cancellationHandle, 
                GetIOHandlers(context),
                out output,
                workingdirectory,
                textToWriteToStdIn,
                timeout_sec,
                no_output_timeout_sec,
                encoding,
                environmentVars,
                null,
                false,
                true,
                true,
                Log.Write,
                null,
                null) == 0;
        }

        /// <summary>
        /// Checks for cancel token cancellation.
        /// </summary>
        /// <param name="context">The repo execution context.</param>
        /// <param name="onlyWhenResetting">Whether to perform the check against a reset token.</param>
        protected static bool CheckForCancellation(IRepositoryExecutionContext context, bool onlyWhenResetting = false)
        {
            // The reset token inhibits work only until reset, whereas CancelTokenSource cancels
            // the whole job; a null context or source counts as not cancelled.
            return onlyWhenResetting ? context?.ResetCancelTokenSource != null && context.ResetCancelTokenSource.IsCancellationRequested
                : context?.CancelTokenSource != null && context.CancelTokenSource.IsCancellationRequested;
        }
    }
}
