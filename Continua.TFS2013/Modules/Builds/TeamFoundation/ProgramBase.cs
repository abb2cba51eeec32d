/*
 * Runs one Team Foundation source-control operation from command-line arguments and turns the
 * outcome into a process exit code. ProgramBase.Run gets an ApplicationBase from a subclass and
 * calls PerformOperation. PerformOperation parses name-value arguments into private fields through
 * SetProperty and checks the required ones. It then asks the subclass's LoadClient for a client
 * matching the version argument, sets its log level, connects, validates, and runs at most one of
 * a change check or a source get. Parsing must finish before LoadClient, because the version
 * string comes from it. Success leaves exit code 0; Run logs failures and a missing Team
 * Foundation assembly, and sets exit code 2 for them.
 */
using System;
using System.Text;
using System.IO;

using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

using Continua.TFS.Common;

namespace Continua.Modules.Builds.TeamFoundation
{
    /// <summary>
    /// The numbers also work as input, so a loglevel value of "2" parses to Verbose. This file only
    /// tests for Debug; the client gets the level through LoggingLevel.
    /// </summary>
    public enum LogLevel
    {
        Quiet = 0,
        Normal = 1,
        Verbose = 2,
        Debug = 3
    }

    /// <summary>
    /// Holds one run's settings as instance fields: SetProperty writes them during ParseArguments
    /// and PerformOperation reads them. A field whose argument is absent keeps its default: null,
    /// false, or its initialiser.
    /// </summary>
    public abstract class ApplicationBase
    {
        private string _server;
        private string _username;
        private string _password;
        private string _repositoryPath;
        private string _relativeFolder;
        private string _relativeFolderUnderBranch;
        private bool _doGet;
        private bool _doCheck;
        private string _workingDirectory;
        private string _tfsVersion;
        private bool _useBasicAuth;
        private string _branch;
        private bool _includeBranchPath;
        private bool _includeRelativeFolder;
        private bool _includeRelativeFolderUnderBranch;
        private bool _excludeBranchChanges;
        /// <summary>
        /// Stays -1 unless a revision argument parses, and is passed as it is to both
        /// CheckForChanges and GetSource.
        /// </summary>
        private int _revision = -1;
        /// <summary>
        /// Debug is the default level, and it is also used whenever the loglevel value fails to
        /// parse.
        /// </summary>
        private LogLevel _logLevel = LogLevel.Debug;

        // When creating a centralised version, just rewrite the below function
        // outside of the loaded class library in a local source file
        protected abstract Continua.TFS.Common.ITFSClient LoadClient(string tfsVersion);

        /// <summary>
        /// Exceptions from parsing or from any client call propagate without reaching the exit-code
        /// assignment at the end; ProgramBase.Run sets the error code for them.
        /// </summary>
        public void PerformOperation(string[] args)
        {
            ParseArguments(args);

            // When LoadClient returns null, no connection or action takes place and the method
            // still ends with exit code 0.
            var client = LoadClient(_tfsVersion);

            // Ensure something came back
            if (client != null)
            {
                // Set before Connect so the level is in place for every client call that follows.
                client.LoggingLevel = _logLevel;

                client.Connect(_server, _username, _password, _useBasicAuth);

                client.Validate(_repositoryPath, _relativeFolder);

                // Only one of the two actions can be set, because each one is chosen from the same
                // action value.
                if (_doCheck)
                {
                    // A true result writes nothing here. A false result logs only when the level
                    // is exactly Debug, so Verbose and lower stay silent.
                    if (!client.CheckForChanges(_revision, _repositoryPath, _relativeFolder,
                    _branch, _relativeFolderUnderBranch))
                    {
                        if (LogLevel.Debug == _logLevel)
                        {
                            Utils.LogMessage(Continua.TFS.Common.MessageType.Debug, "No changes were detected.");
                        }
                    }
                }

                if (_doGet)
                {
                    // The working directory was already checked non-blank in ParseArguments,
                    // because a get action makes it required.
                    client.GetSource(_workingDirectory, _revision, _repositoryPath, _relativeFolder,
                    _includeRelativeFolder,
                    _branch, _relativeFolderUnderBranch, _includeBranchPath, _includeRelativeFolderUnderBranch,
                    _excludeBranchChanges);
                }
            }

            // All is well, set exit code 0
            Environment.ExitCode = 0;
        }

        /// <summary>
        /// Parses args into fields, then checks the required ones in this order: server,
        /// repositoryPath, tfsVersion, and workingDirectory only for a get. The first missing one
        /// throws, so a run with several gaps reports them one at a time.
        /// </summary>
        private void ParseArguments(string[] args)
        {
            try
            {
                // For example, {"--server", "x", "-rp", "$/P"} reads pairs at index 0 and 2 and
                // ends with index 4. With a fifth element, the guard index < 4 stops before it.
                int index = 0;

                // Arguments are read as name-value pairs. A trailing argument with no value is
                // ignored.
                while (index < (args.Length - 1))
                {
                    string argument = args[index++];

                    // Any non-blank argument is taken as a name, with one or two leading dashes
                    // stripped. A blank entry skips a single slot only.
                    if ((!string.IsNullOrWhiteSpace(argument)) || (argument.StartsWith("-")))
                    {
                        int argStart = argument.StartsWith("--") ? 2 : 1;
                        // Lower-casing makes names case-insensitive, so "--Server" and "--server"
                        // both reach the "server" case. A repeated name overwrites the earlier
                        // value.
                        string name = argument.Substring(argStart).ToLower();

                        // The loop guard keeps this index within bounds, so every name read here
                        // has a value.
                        string value = args[index++];

                        SetProperty(name, value);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from SetProperty is wrapped here, whatever its type, so Run
                // reports it through the TFSClientException handler with only its message.
                throw new Continua.TFS.Common.TFSClientException("Error : Invalid Arguments. Only arguments set by the Continua CI are accepted: " + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(_server))
            {
                throw new Continua.TFS.Common.TFSClientException("Error : Invalid Arguments. Missing --server argument.");
            }

            if (string.IsNullOrWhiteSpace(_repositoryPath))
            {
                throw new Continua.TFS.Common.TFSClientException("Error : Invalid Arguments. Missing --repositoryPath argument.");
            }

            if (string.IsNullOrWhiteSpace(_tfsVersion))
            {
                throw new Continua.TFS.Common.TFSClientException("Error : Invalid Arguments. Missing --tfsVersion argument.");
            }

            if ((_doGet) && (string.IsNullOrWhiteSpace(_workingDirectory)))
            {
                throw new Continua.TFS.Common.TFSClientException("Error : Invalid Arguments. Missing --workingDirectory argument.");
            }
        }

        /// <summary>
        /// Maps a lower-cased long or short name onto one field. Text values go through StripQuotes
        /// and Trim. Revision and the boolean switches are parsed without quote stripping, so a
        /// quoted "true" fails.
        /// </summary>
        private void SetProperty(string name, string value)
        {
            switch (name)
            {
                case "server":
                case "s":
                    _server = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "repositorypath":
                case "rp":
                    _repositoryPath = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "relativefolder":
                case "rf":
                    _relativeFolder = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "relativefolderunderbranch":
                case "rfub":
                    _relativeFolderUnderBranch = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "revision":
                case "r":
                    // A failed TryParse has already set _revision to 0, but the throw ends the
                    // run, so that value is never used.
                    if (!Int32.TryParse(value, out _revision))
                    {
                        throw new Exception("Invalid argument " + name + ": " + value);
                    }
                    break;
                case "ba":
                case "usebasicauth":
                    // Boolean.TryParse accepts "true" or "false" in any letter case; values such
                    // as "1" or "yes" fail.
                    if (!Boolean.TryParse(value, out _useBasicAuth))
                    {
                        throw new Exception("Invalid argument " + name + ": " + value);
                    }
                    break;
                case "tfsversion":
                case "v":
                    _tfsVersion = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "action":
                case "a":
                    // For example, 'Get' in single quotes becomes "get" after quote stripping,
                    // trimming and lower-casing.
                    string action = Continua.TFS.Common.Utils.StripQuotes(value).Trim().ToLower();

                    // A later action argument overrides an earlier one. Any other value turns off
                    // both actions, and the run then only connects and validates.
                    _doCheck = (action == "check");
                    _doGet = (action == "get");
                    break;
                case "workingdirectory":
                case "w":
                    _workingDirectory = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "includebranchpath":
                    if (!Boolean.TryParse(value, out _includeBranchPath))
                    {
                        throw new Continua.TFS.Common.TFSClientException("Invalid argument " + name + ": " + value);
                    }
                    break;
                case "includerelativefolder":
                    if (!Boolean.TryParse(value, out _includeRelativeFolder))
                    {
                        throw new Continua.TFS.Common.TFSClientException("Invalid argument " + name + ": " + value);
                    }
                    break;
                case "includerelativefolderunderbranch":
                    if (!Boolean.TryParse(value, out _includeRelativeFolderUnderBranch))
                    {
                        throw new Continua.TFS.Common.TFSClientException("Invalid argument " + name + ": " + value);
                    }
                    break;
                case "username":
                case "u":
                    _username = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "password":
                case "p":
                    _password = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "branch":
                case "b":
                    _branch = Continua.TFS.Common.Utils.StripQuotes(value).Trim();
                    break;
                case "excludebranchchanges":
                case "x":
                    if (!Boolean.TryParse(value, out _excludeBranchChanges))
                    {
                        throw new Continua.TFS.Common.TFSClientException("Invalid argument " + name + ": " + value);
                    }
                    break;
                // Numbers outside the enum, such as "7", still parse and give a level that matches
                // no named value and never equals Debug.
                case "loglevel":
                case "l":
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings such
                    // as "2".
                    if (!Enum.TryParse(value, out _logLevel))
                    {
                        // Needed because a failed Enum.TryParse has already set the field to Quiet
                        // (0).
                        _logLevel = LogLevel.Debug;
                    }
                    break;
                default:
                    // Ignore all other arguments
                    // We need to be backwards compatible and run on server nodes with empty strings for some arguments
                    break;
            }
        }
    }


    /// <summary>
    /// A derived program overrides GetApplication and calls Run with the process arguments.
    /// </summary>
    public class ProgramBase
    {
        /// <summary>
        /// Shared by all three failure paths in Run.
        /// </summary>
        private const int cErrorExitCode = 2;

        // Override this function in the derived class!
        protected virtual ApplicationBase GetApplication()
        {
            // Overriden class failed to implement?
            throw new NotImplementedException("Should override GetApplication!");
        }

        /// <summary>
        /// Reports failures on the console rather than throwing them, so callers see the outcome
        /// only through Environment.ExitCode. If GetApplication is not overridden, its
        /// NotImplementedException reaches the generic handler below and gives exit code 2.
        /// </summary>
        public void Run(string[] args)
        {
            try
            {
                try
                {
                    // UTF-8 output keeps non-ASCII paths intact in the messages that the build
                    // server parses.
                    Console.OutputEncoding = Encoding.UTF8;

                    GetApplication().PerformOperation(args);
                }
                catch (Exception ex)
                {
                    // Each cast yields null for other exception types, so the test below checks
                    // FileName only on the one that matched.
                    var fileLoadException = ex as FileLoadException;
                    var fileNotFoundException = ex as FileNotFoundException;

                    // A missing or unloadable Team Foundation client assembly gets its own
                    // message. Any other load failure falls through to the generic handlers below.
                    if ((fileLoadException != null && fileLoadException.FileName.Contains("TeamFoundation"))
                        || (fileNotFoundException != null && fileNotFoundException.FileName.Contains("TeamFoundation")))
                    {
                        Utils.LogMessage(Continua.TFS.Common.MessageType.Error, "Unable to access Team Foundation Source Control. It appears that the Visual Studio Team Foundation Client is not loaded on this machine.");
                        Utils.LogMessage(Continua.TFS.Common.MessageType.Error, "Exception details: {0}", ex.Message);
                        Environment.ExitCode = cErrorExitCode;

                        // Returning here keeps the outer handlers from running, so the failure is
                        // not logged a second time.
                        return;
                    }

                    // A bare throw keeps the original stack trace for the outer handlers.
                    throw;
                }
            }
            catch (Continua.TFS.Common.TFSClientException e)
            {
                // Only the message is shown, without a stack trace, unlike the generic handler
                // below.
                Utils.LogMessage(Continua.TFS.Common.MessageType.Error, e.Message);
                // All handled failures use exit code 2. Success sets 0 inside PerformOperation.
                Environment.ExitCode = cErrorExitCode;
            }
            catch (Exception e)
            {
                // ToString includes the exception type, stack trace and inner exceptions, and
                // LogMessage splits these into one [ERROR] line each.
                Utils.LogMessage(Continua.TFS.Common.MessageType.Error, "An unexpected error occurred: {0}", e.ToString());
                Environment.ExitCode = cErrorExitCode;
            }
        }
    }
}
