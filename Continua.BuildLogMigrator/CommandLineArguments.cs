/*
 * Turns the raw argument array into a path, an optional log file and a recursive switch. Bare
 * words set Path, and the last one wins; words starting with - or -- are switches, matched
 * case-insensitively after the dashes are stripped. Valid requires only a non-blank Path.
 */
using System;
using Continua.BuildLogMigrator.Logging;

namespace Continua.BuildLogMigrator
{
    public class CommandLineArguments
    {
        private readonly string[] _args;

        public CommandLineArguments(string[] args)
        {
            _args = args;
        }

        public string Path { get; set; }
        public string LogFile { get; set; }
        public bool Recursive { get; set; }

        public bool Valid
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Path);
            }
        }

        /// <summary>
        /// Returns false only when an exception escapes the loop, for example when the array is
        /// null; unknown switches are not an error. Example: ["C:\builds", "-r", "--lf", "a.log"]
        /// gives Path C:\builds, Recursive true and LogFile a.log.
        /// </summary>
        public bool Parse(ILogger logger)
        {
            try
            {
                var i = 0;
                while (i < _args.Length)
                {
                    var key = _args[i++];
                    logger.Debug("Command line parser", "Arg: '{0}'", key);

                    // Blank or whitespace-only arguments are skipped without consuming anything.
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        if (!key.StartsWith("-"))
                        {
                            Path = key;
                        }
                        else
                        {
                            var argNameStart = key.StartsWith("--") ? 2 : 1;
                            var name = key.Substring(argNameStart).ToLower();
                            logger.Debug("Command line parser", "name = '{0}'", name);

                            // recursive and r take no value, so the loop moves straight on to the
                            // next argument.
                            if (name.Equals("recursive", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("r", StringComparison.OrdinalIgnoreCase))
                            {
                                Recursive = true;
                                continue;
                            }

                            // Every other flag consumes the next argument as its value.
                            if (i >= _args.Length)
                            {
                                // A value-taking switch at the end of the array has no value, so
                                // parsing stops here and still returns true.
                                break;
                            }

                            var value = _args[i++];
                            logger.Debug("Command line parser", "value = '{0}'", value);
                            // Values of unrecognised switches are read and dropped, so they are
                            // never taken as the path.
                            if (name.Equals("logfile", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("lf", StringComparison.OrdinalIgnoreCase))
                            {
                                LogFile = value;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error("Command line parser", "An exception occurred: " + ex.Message);
                return false;
            }

            return true;
        }
    }
}
