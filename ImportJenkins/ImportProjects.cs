/*
 * Imports every subfolder of the home folder's "jobs" folder as a project with one configuration.
 * For each folder, LoadXml reads the folder's config.xml into the shared XmlDoc. From that XmlDoc
 * a project is fetched or created and a configuration is stored, then variables, repositories,
 * build actions and triggers are added in that order. Progress goes to the log and the HTML
 * report. An exception that escapes one job ends the loop over the rest and is logged by Import.
 */
using System.IO;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ImportJenkins
{
    class ImportProjects : JenkinsImport
    {
        #region Constants

        /// <summary>
        /// Version format given to every configuration this class initialises.
        /// </summary>
        private const string VERSIONFORMAT = "1.0.0.$Build.BuildNumber$";

        #endregion

        #region Member Variables

        /// <summary>
        /// All helpers below share the same connection and log and report paths.
        /// </summary>
        readonly ConfigHelper _configHelper;
        readonly ProjectHelper _projHelper;
        readonly ImportRepositories _importRepositories;
        readonly ImportActions _importActions;
        readonly ImportTriggers _importTriggers;

        /// <summary>
        /// These three fields are set by Import and read by the private methods, so those methods
        /// rely on Import having run first.
        /// </summary>
        string _jenkinsFolder = String.Empty;
        string _jenkinsJobFolder = String.Empty;
        string _defaultPassword = String.Empty;

        #endregion

        #region Constructor

        public ImportProjects(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            _projHelper = new ProjectHelper(conn, logPath, htmlPath);
            _configHelper = new ConfigHelper(conn, logPath, htmlPath);
            _importRepositories = new ImportRepositories(conn, logPath, htmlPath);
            _importActions = new ImportActions(conn, logPath, htmlPath);
            _importTriggers = new ImportTriggers(conn, logPath, htmlPath);
        }

        #endregion

        #region Public Functions

        public void Import(string jenkinsFolder, string defaultPassword)
        {
            try
            {
                HtmlWriter.WriteLine(@"<h1 class=""beginImport"">Begin Jenkins Import - {0}</h1>", DateTime.Now);
                Log.WriteLine("Project Import Start: {0}", DateTime.Now);
                HtmlWriter.WriteLine(@"<h2>Any password property that is imported into Continua will be set to '{0}'. This includes password properties on repositories, users and build actions. These passwords will need to be configured before they can used.</h2>", defaultPassword);
                HtmlWriter.WriteLine(@"<h2>Note that Continua only supports the import of Jenkins' 'free-style software' projects. Maven projects, multi-configuration projects and external jobs will need to be created in Continua manually.</h2>");


                _jenkinsFolder = jenkinsFolder;
                // A trailing '/' is added only when missing: "C:/ci" and "C:/ci/" both give
                // "C:/ci/jobs/".
                _jenkinsJobFolder = string.Format("{0}jobs/", jenkinsFolder.Last() == '/' ? jenkinsFolder : string.Format("{0}/", jenkinsFolder));
                _defaultPassword = defaultPassword;

                var projFolders = GetProjectFolderNames(_jenkinsJobFolder);
                // null means listing the folder threw, which was already logged; an empty folder
                // gives an empty list, and only the start and end lines are written.
                if(projFolders == null)
                {
                    Log.WriteLine("Unable to access Jenkins' projects. Please check the specified folder '{0}' exists.", _jenkinsFolder);
                    return;
                }

                foreach (var proj in projFolders)
                {
                    ImportProject(proj);
                }
                Log.WriteLine("Project Import End: {0}", DateTime.Now);
                HtmlWriter.WriteLine("<h1>End Jenkins Import</h1>");
            }
            catch (Exception e)
            {
                Log.WriteLine("The following error occurred importing Jenkins to Continua: {0}", e.Message);
            }
        }
        #endregion

        #region Private Functions

        private ProjectDTO ImportProject(string projectName)
        {
            // The folder name doubles as the project name. LoadXml must succeed before the
            // iterator is built, because the iterator reads XmlDoc, which LoadXml sets.
            string projConfigLocation = string.Format("{0}{1}/", _jenkinsJobFolder, projectName);
            if (!LoadXml(projConfigLocation, "config.xml"))
            {
                return null;
            }
            
            //Create Project and Config in Continua
            var projIterator = Common.GetXmlIterator(XmlDoc, "/project");

            ImportProjectFromIterator(projIterator, projectName);
            return null;
        }

        private void ImportProjectFromIterator(XPathNodeIterator projIterator, string projectName)
        {

            // An XML document has a single root element, so this loop runs once for a "project"
            // root and not at all for any other root element.
            while (projIterator.MoveNext())
            {
                string desc = projIterator.Current.SelectSingleNode("description").Value;

                //create the project
                var proj = _projHelper.CreateOrGetProject(projectName, desc);

                bool enabled = true;
                // Only the exact text "true" disables the configuration; any other value leaves it
                // enabled.
                if (projIterator.Current.SelectSingleNode("disabled").Value == "true")
                {
                    enabled = false;
                }

                // The configuration is tied to the project by its Id, Name and Slug. The result of
                // CreateConfiguration replaces it, so later steps use the stored configuration and
                // its Id.
                var config = _configHelper.InitialiseConfiguration(proj.Name, proj.Description, VERSIONFORMAT, new SecurableEntityDTO(proj.Id, proj.Name, proj.Slug), enabled);

                //add the configuration
                config = _configHelper.CreateConfiguration(config);

                //Import Variables
                ImportVariables(config);

                //Add repository to config
                var reps = _importRepositories.ImportRepositoriesFromXml(XmlDoc, config) ?? new List<RepositoryDTO>();
                foreach (var repo in reps)
                {
                    if (repo != null)
                    {
                        // A repository already linked by Id is skipped. After each new link, the
                        // whole repository list is sent to the configuration service again.
                        if (config.Repositories.FirstOrDefault(x => x.Id == repo.Id) == null)
                        {
                            config.Repositories.Add(new EntityDTO(repo.Id, repo.Name));
                            With<IConfigurationService>(x => x.AssignRepositoriesToConfig(config.Id, config.Repositories));
                        }
                    }
                }

                //Import build executables into Actions
                _importActions.ImportActionsFromXml(XmlDoc, config);

                //Import polling into triggers
                _importTriggers.ImportTriggersFromXml(XmlDoc, config, reps);
            }
        }

        private void ImportVariables(ConfigurationDTO config)
        {
            // Only parameters declared under the job's parameter definitions become variables.
            // Each child that GetConfigVar maps is created, and a "Variable Created" heading is
            // written for it.
            var outerIterator = Common.GetXmlIterator(XmlDoc, "/project/properties/hudson.model.ParametersDefinitionProperty/parameterDefinitions");
            while(outerIterator.MoveNext())
            {
                var innerIterator = outerIterator.Current.SelectChildren(XPathNodeType.All);
                while(innerIterator.MoveNext())
                {
                    var configVar = GetConfigVar(innerIterator.Current);
                    if(configVar != null)
                    {
                        configVar = _configHelper.CreateConfigVariable(configVar, config);
                        if(configVar != null)
                        {
                            HtmlWriter.WriteLine("<h2>{0} - Variable Created</h2>", configVar.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for unsupported parameter kinds, so the caller skips them. Missing default
        /// values become an empty string.
        /// </summary>
        private ConfigurationVariableDTO GetConfigVar(XPathNavigator xml)
        {
            //add common attributes
            var configVar = new ConfigurationVariableDTO();
            configVar.Name = xml.SelectSingleNode("name").Value;
            configVar.Description = xml.SelectSingleNode("description").Value;
            configVar.Value = string.Empty;
            if (xml.SelectSingleNode("defaultValue") != null)
            {
                configVar.Value = xml.SelectSingleNode("defaultValue").Value;
            }

            //filter vartype
            switch (xml.Name)
            {
                case "hudson.model.BooleanParameterDefinition":
                    configVar.ElementType = Continua.Common.Expressions.ElementType.SVALUE;
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Boolean;
                    break;
                case "hudson.model.ChoiceParameterDefinition":
                    configVar.ElementType = Continua.Common.Expressions.ElementType.LVALUE;
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.DropdownList;
                    // Choices are read from the children of "choices/a" and joined with newlines,
                    // then split back. For example, "x" and "y" give "x\ny\n", the last newline is
                    // removed, and the result is ["x","y"].
                    var choicesIterator = xml.SelectSingleNode("choices").SelectSingleNode("a").SelectChildren(XPathNodeType.All);
                    string lbls = string.Empty;
                    while (choicesIterator.MoveNext())
                    {
                        lbls += string.Format("{0}\n", choicesIterator.Current.Value);
                    }
                    if (lbls.Length > 2)
                    {
                        lbls = lbls.Remove(lbls.Length - 1);
                    }
                    configVar.OptionListLabels = lbls.Split('\n');
                    break;
                case "hudson.model.FileParameterDefinition":
                    Log.WriteLine("Unable to Import File Variables into Continua");
                    return null;
                case "hudson.model.PasswordParameterDefinition":
                    configVar.ElementType = Continua.Common.Expressions.ElementType.LVALUE;
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Password;
                    // A password variable gets the default password rather than any value stored
                    // in the XML.
                    configVar.Value = _defaultPassword;
                    break;
                case "hudson.model.RunParameterDefinition":
                    Log.WriteLine("Unable to Import Run Variables into Continua");
                    return null;
                case "hudson.model.StringParameterDefinition":
                case "hudson.model.TextParameterDefinition":
                    configVar.ElementType = Continua.Common.Expressions.ElementType.LVALUE;
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Text;
                    break;
                // Other parameter kinds are skipped without a log entry.
                default:
                    return null;
            }

            return configVar;
        }

        

        #endregion
        
        #region Private Properties

        /// <summary>
        /// Returns the names of the immediate subfolders only. It returns null after logging if
        /// listing them throws, for example when the folder does not exist.
        /// </summary>
        private List<string> GetProjectFolderNames(string jenkinsJobFolder)
        {
            try
            {
                var dirs = new DirectoryInfo(jenkinsJobFolder).GetDirectories().ToList();
                var names = new List<string>();

                foreach (var d in dirs)
                {
                    names.Add(d.Name);
                }

                return names;
            }
            catch(Exception e)
            {
                Log.WriteLine("The following error occurred while accessing the jenkins project folder: {0}", e.Message);
                return null;
            }
           
        }

        #endregion

    }
}
