/*
 * Turns one job's build steps, read from its parsed XML, into a linked chain of actions and stores
 * the chain as a stage of an existing configuration. ImportActionsFromXml walks the builder
 * elements and calls one factory method per supported element kind. It links the resulting actions
 * through Next, serializes the chain from its head and asks ConfigHelper to create the stage. The
 * factories append report headings to a shared buffer, which is written to the HTML report only
 * once a stage has been created. Unsupported elements are skipped, and a factory that throws logs
 * a message and yields null so the remaining steps still import.
 */
using Continua.Import;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;
using System;
using System.Linq;
using System.Xml.XPath;

namespace ImportJenkins
{
    class ImportActions : JenkinsImport
    {
        /// <summary>
        /// Used here only to create the stage that holds the serialized actions.
        /// </summary>
        readonly ConfigHelper _ch;
        /// <summary>
        /// Collects one heading per created action. It is cleared at the start of
        /// ImportActionsFromXml and written only after CreateStage succeeds.
        /// </summary>
        string _actionHtmlToWrite = "";

        public ImportActions(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            _ch = new ConfigHelper(conn, logPath, htmlPath);
        }
        
        /// <summary>
        /// doc is the job's parsed configuration XML, and config must already be stored, since
        /// stage creation refers to it.
        /// </summary>
        public void ImportActionsFromXml(XPathDocument doc, ConfigurationDTO config)
        {
            try
            {
                // Only a configuration with no stages receives actions, so importing into a
                // configuration that already has stages adds nothing; a null config does nothing.
                if (config != null && config.Stages == null)
                {
                    XPathNodeIterator outerNodeIterator = Common.GetXmlIterator(doc, @"/project/builders");

                    Continua.Stepping.Common.Action firstStep = null;
                    Continua.Stepping.Common.Action lastFoundStep = null;
                    _actionHtmlToWrite = "";

                    while (outerNodeIterator.MoveNext())
                    {
                        // Every child node is visited, including text and comment nodes. Their
                        // names match no case, so they produce no action.
                        XPathNodeIterator innerNodeIterator = outerNodeIterator.Current.SelectChildren(XPathNodeType.All);

                        while (innerNodeIterator.MoveNext())
                        {
                            Continua.Stepping.Common.Action action = null;
                            switch (innerNodeIterator.Current.Name)
                            {
                                case "hudson.tasks.BatchFile": action = CreateDosCommandAction(innerNodeIterator); break;
                                case "hudson.tasks.Ant": action = CreateAntAction(innerNodeIterator); break;
                                case "hudson.plugins.msbuild.MsBuildBuilder": action = CreateMSBuildAction(innerNodeIterator); break;
                            };

                            // Chaining example: a batch, an Ant and an MSBuild element give
                            // firstStep = batch, batch.Next = ant, ant.Next = msbuild, with
                            // lastFoundStep = msbuild. Null results are skipped, so the chain has
                            // no gaps.
                            if (action != null)
                            {
                                if (firstStep == null)
                                {
                                    firstStep = action;
                                }
                                else if (lastFoundStep != null)
                                {
                                    lastFoundStep.Next = action;
                                }
                                lastFoundStep = action;
                            }
                        }

                        // A stage is made only if at least one action was produced, and
                        // serialization starts from the head of the chain.
                        if (firstStep != null)
                        {
                            var serializedAction = ActionSerializer.Serialize(firstStep);
                            if (!string.IsNullOrEmpty(serializedAction))
                            {
                                var stage = _ch.CreateStage(config, serializedAction);
                                // The collected headings and the guidance text reach the report
                                // only when CreateStage returns a stage; otherwise nothing is
                                // written.
                                if(stage != null)
                                {
                                    if (!string.IsNullOrEmpty(_actionHtmlToWrite))
                                    {
                                        HtmlWriter.WriteLine(_actionHtmlToWrite);
                                    }
                                    HtmlWriter.WriteLine(@"
                                    <p>Build actions have been created in Continua. Please check the following to correctly configure the newly created actions.
                                    <ul>
                                        <li>Any references to relative files or file paths will need to be updated to reflect the Continua environment. 
                                            It is recommended that any files referenced are stored in a continua repository. 
                                            Once they are in a repository they can be accessed with the following syntax: $MyRepository$/src/myfile.txt. For more information see the Continua Wiki.</li>
                                        <li>All imported actions must use a Property Collector to link the executable action to the Continua Action. 
                                            Most property collectors are configured on Continua install however additional property collectors may need to be added for special circumstances. 
                                            Property collectors can be found under the Administration section.</li>
                                    </ul>
                                    </p>");
                                }
                            }
                        }

                    }
                 }
            }
            catch(Exception e)
            {
                // The whole exception is logged, not just its message, and the caller goes on to
                // triggers.
                Log.WriteLine("The following error occurred importing build actions into Continua: {0}", e);
            }
        }

        /// <summary>
        /// Returns everything after the first occurrence of c. For example, "/v:q" gives "q", and
        /// "/p:Dir=C:\x" gives "Dir=C:\x" because only the first colon splits. If c is absent,
        /// IndexOf gives -1, so the whole string comes back.
        /// </summary>
        private static string GetSubString(string str, char c)
        {
            return str.Substring(str.IndexOf(c) + 1);
        }

        private RunDosCommandAction CreateDosCommandAction(XPathNodeIterator children)
        {

            try
            {
                RunDosCommandAction rdcAction = new RunDosCommandAction();
                rdcAction.Name = "Run DOS Command / Batch File [${Command}]";

                // A batch element without a command node yields null, and no report heading is
                // added.
                if (children.Current.SelectSingleNode("command") == null) { return null; }

                rdcAction.Command = children.Current.SelectSingleNode("command").Value;
                rdcAction.WorkingDirectory = "WorkingDirectory";
                rdcAction.WaitForCommandCompletion = true;
                rdcAction.LogCommandOutput = true;
                // Together with the next two settings, the step waits for the command and fails
                // unless the exit code equals 0.
                rdcAction.CheckExitCode = true;
                rdcAction.ExitCodeOperator = ExitCodeEqualityOperator.EqualTo;
                rdcAction.ExpectedExitCode = 0;
                _actionHtmlToWrite += @"<h2>Run DOS Command / Batch File action created</h2>";

                return rdcAction;
            }
            catch
            {
                Log.WriteLine("Unable to load Windows Batch command into Continua. This action will need to be added manually.");
                return null;
            }            
        }

        /// <summary>
        /// Every child element is optional; a property whose element is missing is left unset on
        /// the action.
        /// </summary>
        private AntAction CreateAntAction(XPathNodeIterator children)
        {
            try
            {
                AntAction aAction = new AntAction();
                aAction.Name = "Ant [${BuildFile}]";

                if (children.Current.SelectSingleNode("targets") != null)
                {
                    // Each line of the targets text becomes one entry, e.g. "clean\ncompile" gives
                    // ["clean","compile"].
                    aAction.AntTargets = System.Text.RegularExpressions.Regex.Split(children.Current.SelectSingleNode("targets").Value, "\n");
                }

                if (children.Current.SelectSingleNode("buildFile") != null)
                {
                    string buildFile = children.Current.SelectSingleNode("buildFile").Value;

                    // An empty buildFile becomes "build.xml", but only when the element exists;
                    // with no element, BuildFile stays unset.
                    if (String.IsNullOrEmpty(buildFile))
                    {
                        buildFile = "build.xml";
                    }

                    // Only the first line is kept, e.g. "a.xml\nb.xml" gives "a.xml".
                    if (buildFile.Contains("\n"))
                    {
                        buildFile = System.Text.RegularExpressions.Regex.Split(buildFile, "\n").First();
                    }

                    aAction.BuildFile = buildFile;
                }

                if (children.Current.SelectSingleNode("properties") != null)
                {
                    // Each line of the properties text becomes one property entry.
                    aAction.Properties = System.Text.RegularExpressions.Regex.Split(children.Current.SelectSingleNode("properties").Value, "\n");
                }

                _actionHtmlToWrite += @"<h2>Ant action created</h2>";
                return aAction;
            }
            catch
            {
                Log.WriteLine("Unable to load Ant Action into Continua. This action will need to be added manually.");
                return null;
            }
        }

        private MSBuildAction CreateMSBuildAction(XPathNodeIterator children)
        {
            try
            {
                MSBuildAction msAction = new MSBuildAction();
                msAction.Name = "MSBuild [${ProjectFile}]";

                if (children.Current.SelectSingleNode("msBuildFile") != null)
                {
                    msAction.ProjectFile = children.Current.SelectSingleNode("msBuildFile").Value;
                }

                if (children.Current.SelectSingleNode("cmdLineArgs") != null)
                {
                    // The command line is split on single spaces, and each token is matched
                    // case-insensitively against long and short switch prefixes. Unmatched tokens
                    // are ignored, and for verbosity, CPU count and tools version a later token
                    // overrides an earlier one.
                    string[] args = children.Current.SelectSingleNode("cmdLineArgs").Value.Split(' ');
                    foreach (string s in args)
                    {
                        string currentArgument = null;
                        if (s.ToLower().StartsWith("/verbosity:") || s.ToLower().StartsWith("/v:"))
                        {
                            currentArgument = GetSubString(s, ':');
                            // An unknown level leaves Verbosity at whatever value it already had.
                            switch (currentArgument.ToLower())
                            {
                                case "quiet":
                                case "q":
                                    msAction.Verbosity = MSBuildVerbosity.Quiet;
                                    break;
                                case "minimal":
                                case "m":
                                    msAction.Verbosity = MSBuildVerbosity.Minimal;
                                    break;
                                case "normal":
                                case "n":
                                    msAction.Verbosity = MSBuildVerbosity.Normal;
                                    break;
                                case "detailed":
                                case "d":
                                    msAction.Verbosity = MSBuildVerbosity.Detailed;
                                    break;
                                case "diagnostic":
                                case "diag":
                                    msAction.Verbosity = MSBuildVerbosity.Diagnostic;
                                    break;
                            }
                        }
                        else if (s.ToLower().StartsWith("/maxcpucount:") || s.ToLower().StartsWith("/m:"))
                        {
                            currentArgument = GetSubString(s, ':');
                            int countValue = 1;
                            // For example, "/m:4" gives MaxCPUCount 4.
                            int.TryParse(currentArgument, out countValue);
                            msAction.MaxCPUCount = countValue;
                        }
                        else if (s.ToLower().StartsWith("/target:") || s.ToLower().StartsWith("/t:"))
                        {
                            currentArgument = GetSubString(s, ':');
                            // Targets from repeated switches are joined with ';'. "/t:Build
                            // /t:Test" gives "Build;Test", and "/t:Build; /t:Test" also gives
                            // "Build;Test", because an existing trailing ';' is not doubled.
                            if (string.IsNullOrEmpty(msAction.Targets))
                            {
                                msAction.Targets = currentArgument;
                            }
                            else if (msAction.Targets.EndsWith(";"))
                            {
                                msAction.Targets += currentArgument;
                            }
                            else
                            {
                                msAction.Targets += string.Format(";{0}", currentArgument);
                            }
                        }
                        else if (s.ToLower().StartsWith("/property:") || s.ToLower().StartsWith("/p:"))
                        {
                            currentArgument = GetSubString(s, ':');
                            // A value is split on ';' or ',', e.g. "/p:A=1;B=2" gives
                            // ["A=1","B=2"]. Later /p switches are merged by Union, which drops
                            // exact duplicates and keeps the first order.
                            string[] newArray = currentArgument.Split(new char[] { ';', ',' });
                            if (msAction.Properties == null || msAction.Properties.Length == 0)
                            {
                                msAction.Properties = newArray;
                            }
                            else
                            {
                                msAction.Properties = msAction.Properties.Union(newArray).ToArray();
                            }
                        }
                        else if (s.ToLower().StartsWith("/toolsversion:") || s.ToLower().StartsWith("/tv:"))
                        {
                            currentArgument = GetSubString(s, ':');
                            // Only "2", "3.5" and "4" map to named namespaces. Anything else, e.g.
                            // "/tv:12.0", becomes "Custom" with CustomProperty "12.0".
                            switch (currentArgument.ToLower())
                            {
                                case "2": msAction.PropertyNamespace = "DotNet 2.0"; break;
                                case "3.5": msAction.PropertyNamespace = "DotNet 3.5"; break;
                                case "4": msAction.PropertyNamespace = "DotNet 4.0"; break;
                                default:
                                    msAction.PropertyNamespace = "Custom";
                                    msAction.CustomProperty = currentArgument;
                                    break;
                            }
                        }
                    }
                }

                // The heading is appended only when the whole method ran without throwing.
                _actionHtmlToWrite += @"<h2>MSBuild Action Created</h2>";
                return msAction;
            }
            catch
            {
                Log.WriteLine("Unable to load MSBuild Action into Continua. This action will need to be added manually.");
                return null;
            }
        }
    }
}
