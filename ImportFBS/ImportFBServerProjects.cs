/*
 * Recreates the projects in a FinalBuilder Server export as Continua CI projects, configurations,
 * repositories, triggers, variables and stages. For each ProjectDef node, Import creates or reuses
 * a project, then a configuration, then repositories with their triggers, then variables, and adds
 * a FinalBuilder stage when the node has a ProjectFile. Each step runs only if the one before it
 * returned a non-null result. The repository list _repos is loaded once per run and shared by all
 * projects, so matching and renaming also see repositories created earlier in the same run.
 * Triggers carrying an FBSProjectID are queued during the loop and saved once every configuration
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;
using Continua.Variables.Common.DataTransferObjects;
using ImportFBS.Repositories;
using ImportFBS.Triggers;

namespace ImportFBS
{
	internal class ImportFBServerProjects : FBSImport
	{
		#region Members

		/// <summary>
		/// Triggers that carry an FBSProjectID, tagged with ParentConfigId and held unsaved until
		/// SaveDelayedTriggers runs after the project loop; recreated on each Import call.
		/// </summary>
		List<TriggerDTO> _triggersDelayedImport;
		string _defaultPassword;
		/// <summary>
		/// Version format passed unchanged to InitialiseConfiguration for every configuration
		/// created here.
		/// </summary>
		const string VERSIONFORMAT = "1.0.0.$Build.BuildNumber$";

		readonly ProjectHelper _projHelper;
		readonly ConfigHelper _configHelper;
		readonly RepositoryHelper _repoHelper;

		/// <summary>
		/// Repositories known to Continua, loaded once per Import and appended to by
		/// ImportRepository after each successful save.
		/// </summary>
		List<RepositoryDTO> _repos;
		#endregion

		#region Constructors
		public ImportFBServerProjects(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
			importFile = "FBServerProjects.xml";
			_projHelper = new ProjectHelper(conn, logPath, htmlPath);
			_configHelper = new ConfigHelper(conn, logPath, htmlPath);
			_repoHelper = new RepositoryHelper(conn, logPath, htmlPath);
		}
		#endregion
	
		#region Public Methods 
		public void Import(string fbsProjectFolder, string defaultPassword)
		{
			try
			{
				// When the base import returns false, nothing is imported and nothing is logged
				// here.
				if (base.Import(fbsProjectFolder))
				{
					_defaultPassword = defaultPassword;

					var fetchOptions = new RepositoryFetchOptions();
					fetchOptions.Type = RepositoryFetchOptions.FetchType.None;

					// Loads every repository once, with FetchType None, so ImportRepository can
					// match against them without further service calls.
					With<IRepositoryService>(x => _repos = x.GetRepositories(fetchOptions).ToList());

					if (XmlDoc != null)
					{
						HtmlWriter.WriteLine(
							"<h1 class=\"beginImport\">Begin FinalBuilder Server Import - {0}</h1>", DateTime.Now);
						HtmlWriter.WriteLine(
							"<h2>Any password property that is imported into Continua will be set to '{0}'. This includes password properties on repositories, users and build actions. These passwords will need to be configured before they can used.</h2>",
							defaultPassword);

						Log.WriteLine("Project Import Start: {0}", DateTime.Now);

						var projectNodes = Continua.Import.Common.GetXmlIterator(
							XmlDoc, "/ArrayOfProjectDef/ProjectDef");

						// Reset per run so triggers from an earlier Import call are not saved
						// again.
						_triggersDelayedImport = new List<TriggerDTO>();
						
						while (projectNodes.MoveNext())
						{
							var projectNode = projectNodes.Current;

							// A null result at any step skips every later step for this project
							// only, and the loop moves on to the next ProjectDef.
							var project = ImportProject(projectNode);

							if (project != null)
							{
								var config = ImportConfiguration(projectNode, project);

								if (config != null)
								{
									ImportRepositoriesAndTriggers(projectNode, config);

									ImportVariables(projectNode, config);

									var fbsProjectFileNode = projectNode.SelectSingleNode("ProjectFile");

									// Only projects with a non-empty ProjectFile get a
									// FinalBuilder action; the configuration is reloaded first so
									// that its Variables list, read by CreateFinalBuilderAction,
									// reflects the stored state after ImportVariables.
									if (fbsProjectFileNode != null &&
									    !String.IsNullOrEmpty(fbsProjectFileNode.Value)) {

										With<IConfigurationService>(x => {
											config = x.GetConfigurationById(config.Id);
										});
					
										config = ImportActions(config);
									}
								}
							}
						}

						// Runs after the loop because a delayed trigger can refer to a project
						// that appears later in the file.
						SaveDelayedTriggers(_triggersDelayedImport, XmlDoc);

						Log.WriteLine("Project Import End: {0}", DateTime.Now);
					}
				}
			}
			catch (Exception ex)
			{
				// An exception escaping the inner handlers stops the rest of the import; only its
				// message is logged.
				Log.WriteLine("The following error occurred importing data from FBS to Continua CI: '{0}'", ex.Message);
			}
		}
		#endregion

		#region Private Methods 

		/// <summary>
		/// The project's PollingInterval, or "0" when absent, is handed to each repository as its
		/// default. The project node is copied into its own XPathDocument so that the absolute path
		/// "/ProjectDef/Triggers/TriggerDef" covers this project only, not the whole export.
		/// </summary>
		void ImportRepositoriesAndTriggers(XPathNavigator xml, ConfigurationDTO config)
		{
			var pollingIntervalNode = xml.SelectSingleNode("PollingInterval");
			var pollingInterval = pollingIntervalNode == null ? "0" : pollingIntervalNode.Value;

			using (TextReader textReader = new StringReader(xml.OuterXml))
			{
				var triggerNodes = Continua.Import.Common.GetXmlIterator(
					new XPathDocument(textReader), "/ProjectDef/Triggers/TriggerDef");

				while (triggerNodes.MoveNext())
				{
					var triggerNode = triggerNodes.Current;

					var repo = ImportRepository(triggerNode, _defaultPassword, pollingInterval, config);

					// A repository reused by several triggers of the same project is added to
					// config.Repositories once, compared by Id.
					if (repo != null && !config.Repositories.Any(x => x.Id == repo.Id))
					{
						config.Repositories.Add(new EntityDTO(repo.Id, repo.Name));
					}

					// repo is null for non-repository triggers such as TimeTrigger, and for
					// unsupported or unsaved repositories. CreateTrigger then builds time and
					// project-completion triggers but drops repository triggers.
					var trigger = ImportTrigger(triggerNode, config, repo);

					if (trigger != null)
					{
						// ImportTrigger adds ParentConfigId only to triggers it did not save, so
						// this check selects exactly those left for SaveDelayedTriggers.
						if (trigger.PlugIn.Properties.Any(x => x.Name == "ParentConfigId"))
						{
							_triggersDelayedImport.Add(trigger);
						}
					}
				}
			}

			 // Assigns the whole collected repository list to the configuration in one call, even
			 // when no TriggerDef yielded a repository.
			 With<IConfigurationService>(x => x.AssignRepositoriesToConfig(config.Id, config.Repositories));
		}

		/// <summary>
		/// Returns the configuration it was given. When config is null or an exception occurs, no
		/// stage is created and the error is only logged. The HTML setup instructions are written
		/// only when CreateStage returns a stage.
		/// </summary>
		ConfigurationDTO ImportActions(ConfigurationDTO config)
		{
			try
			{
				if (config == null) return config;

				var fb = CreateFinalBuilderAction(config);

				var serializedActions = ActionSerializer.Serialize(fb);
				
				var stage = _configHelper.CreateStage(config, serializedActions);

				if (stage != null)
				{
					HtmlWriter.WriteLine(
						@"
							<h2>FinalBuilder Action Created</h2>
							<p>A FinalBuilder action has been created in Continua. Please check the following to correctly configure this action to your FinalBuilder install instance.
								<ul>
									<li>The Project File property of the FinalBuilder action needs to be updated. In Continua, it is advisable that your FinalBuilder project exists in a source control system which has been added to Continua as a repository.
									<br />It is recommended that your FinalBuilder project is accessed this way as it guarantees that Continua always has the latest version of your FinalBuilder project.
									<br />Once the project has been added to a repository it can be accessed using the following syntax: '$Source.MyRepository$\build\myFBproject.fbz7'. For more information on linking source files to builds, please see the Continua Wiki.
									</li>
									<li>By default, Continua has created your FinalBuilder action to use FinalBuilder 7 with the 'FinalBuilder.7' property collector. 
										If you are using an older version of FinalBuilder then you will need to update the Using field on the FinalBuilder action itself.
										Also, if you have installed FinalBuilder in a non-standard location then the default FinalBuilder property collector may not be able to find your FinalBuilder install. 
										If this is the case then you will need to create a new property collector that points to your FinalBuilder instance.
										Property Collectors can be created in the Property Collector section under Administration.
									</li>
								</ul>
							</p>
						");
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine(
					"The following error occurred importing build actions into Continua: {0}",
					ex.Message);
			}

			return config;
		}

		/// <summary>
		/// Maps each configuration variable into the action's Variables as "Name=%Name%". For
		/// example, variables Version and Target give {"Version=%Version%", "Target=%Target%"}.
		/// ProjectFile is placeholder text that the user must replace.
		/// </summary>
		static FinalBuilderAction CreateFinalBuilderAction(ConfigurationDTO config)
		{
			var varConfigs = new List<string>();

			foreach (var variable in config.Variables)
			
				varConfigs.Add(String.Format("{0}=%{0}%", variable.Name));

			var fb = new FinalBuilderAction
			         {
						 Name = "FinalBuilder [${ProjectFile}]",
				         ProjectFile = "Point this action to your FB project which should be located in a source control repository.",
				         PropertyNamespace = "FinalBuilder.7",
						 Variables = varConfigs.ToArray()
			         };

			return fb;
		}
		#endregion

		#region Import Project

		/// <summary>
		/// Returns null only when GetProjectName fails or the fallback project also cannot be
		/// created.
		/// </summary>
		ProjectDTO ImportProject(XPathNavigator xml)
		{
			try
			{
				var name = GetProjectName(xml);
				var descriptionNode = xml.SelectSingleNode("Description");

				var description = descriptionNode == null ? "" : descriptionNode.Value;

				ProjectDTO proj = null;

				try
				{
					// If creating or getting the named project throws, the configuration is put
					// under a shared "Main Project" instead.
					proj = _projHelper.CreateOrGetProject(name, description);
				}
				catch
				{
					proj = _projHelper.CreateOrGetProject("Main Project","Default Project");
				}

				return proj;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing project data from FBS to Continua CI: '{0}'",
					ex.Message);

				return null;
			}
		}

		/// <summary>
		/// Uses Group when it is non-empty and Name otherwise. For example, Group "Web" with Name
		/// "Nightly" gives "Web", so projects in one FBS group share a Continua project. A missing
		/// Group or Name element makes .Value throw, and ImportProject catches that.
		/// </summary>
		static string GetProjectName(XPathNavigator projectNode)
		{
			var group = projectNode.SelectSingleNode("Group").Value;
			var title = projectNode.SelectSingleNode("Name").Value;

			return String.IsNullOrEmpty(@group) ? title : @group;
		}
		#endregion

		#region Import Configuration
		/// <summary>
		/// The configuration is named after the ProjectDef Name, not the group. SaveDelayedTriggers
		/// depends on this when it finds configurations by name. The configuration is first
		/// initialised and then created; CreateConfiguration is skipped when initialisation returns
		/// null.
		/// </summary>
		ConfigurationDTO ImportConfiguration(XPathNavigator xml, ProjectDTO project)
		{
			try
			{
				var nameNode = xml.SelectSingleNode("Name");

				if (nameNode == null)
				{
					Log.WriteLine("Unable to create configuration with no name");
					return null;
				}

				var name = nameNode.Value;

				var descriptionNode = xml.SelectSingleNode("Description");
				var description = descriptionNode == null ? "" : descriptionNode.Value;

				var config =_configHelper.InitialiseConfiguration(name, description, VERSIONFORMAT,
					new SecurableEntityDTO(project.Id, project.Name, project.Slug));

				if (config != null) config = _configHelper.CreateConfiguration(config);

				return config;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create configuration. The following error occurred: {0}", ex.Message);
				return null;
			}
		}
		#endregion

		#region Repositories
		RepositoryDTO ImportRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval, ConfigurationDTO config)
		{
			Repository repo = CreateRepository(xml, defaultPassword, fbsDefaultPollingInterval);
		
			if (repo == null) return null;

			// Make sure there are no space or invalid characters in repo name
			var repoName = Continua.Import.Common.EnsureValidAlphanumericPlusDash(repo.Name);

			if (repoName != repo.Name)
			{
				Log.WriteLine("Repository with name '{0}' was renamed to '{1}' to fit required name format.", repo.Name, repoName);
			}

			repo.Name = repoName;

			// An existing repository that matches is reused rather than duplicated.
			var existing = repo.GetMatch(_repos);

			// Found existing repository that can be used for this build

			if (existing != null)
			{
				// Scope widens when the existing repository belongs to another configuration or
				// another project. projectId keeps the project only when it matches
				// config.Project. For example, a repository of configuration A in project P reused
				// by configuration B in P is rescoped with projectId P; one in project Q is
				// rescoped with projectId null.
				var scopeChanged = false;
				Guid? projectId = null;

				// check if you can use this repo for this project/config scope

					if (existing.Configuration != null)
					{
						if (config.Id != existing.Configuration.Id)
						{
							scopeChanged = true;
						}
					}

					if (existing.Project != null)
					{
						if (config.Project != null && config.Project.Id == existing.Project.Id)
						{
							projectId = existing.Project.Id;
						}
						else
						{
							scopeChanged = true;
						}
					}

				if (scopeChanged)
				{
					Log.WriteLine("Updating source repository '{0}' of repository type '{1}' to {2} scope", repo.Name, repo.PlugIn.Name, existing.Project == null ? "global" : "project");
					existing = _repoHelper.UpdateRepositoryScope(existing, projectId);
				}

				return existing;
			}

			// make sure we don't create a repository with the same name as one that already exists
			repo.SetNonMatchingName(_repos);

			var repoDto = repo.ConvertToRepositoryDTO();
			
			// New repositories are scoped to this configuration and its project.
			repoDto.Configuration = new EntityDTO(config.Id, config.Name, EntityTypes.Configuration);

			repoDto.Project = config.Project;
			
			repoDto = _repoHelper.SaveRepository(repoDto);

			if (repoDto != null)
			{
				var html = repo.GetHtmlInstructions();

				if (!String.IsNullOrEmpty(html))
				{
					HtmlWriter.WriteLine(html);
				}

				// Added only after a successful save, so later projects can match it.
				_repos.Add(repoDto);
			}

			return repoDto;
		}

		/// <summary>
		/// Picks a repository class from the trigger's xsi:type attribute. Unsupported source
		/// control types write a note to the HTML report. Time, project-completion and unknown
		/// types return null without a note.
		/// </summary>
		Repository CreateRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
		{
			switch (xml.GetAttribute("type", XSINAMESPACE))
			{
				case "BazaarTrigger": return new BazaarRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "FileTrigger": return new FileSystemRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "GitTrigger": return new GitRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "MercurialTrigger": return new MercurialRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "PerforceTrigger": return new PerforceRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "SubversionTrigger": return new SubversionRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "SurroundTrigger": return new SurroundSCMRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "VsTsTrigger": return new TFSRepository(xml, defaultPassword, fbsDefaultPollingInterval);
				case "VaultTrigger": return new VaultRepository(xml, defaultPassword, fbsDefaultPollingInterval);

				// not directly supported in Continua CI
				case "ScriptBasedTrigger":
				case "VssTrigger":
				case "AccurevTrigger":
				case "AlienBrainTrigger":
				case "StarTeamTrigger":
				case "CVSTrigger":
				case "PlasticSCMTrigger":
					if (xml.GetAttribute("type", XSINAMESPACE) != null)
					{
						HtmlWriter.WriteLine("<p>'{0}' Trigger was not created in Continua as that repository type is not supported.</p>",
							xml.GetAttribute("type", XSINAMESPACE).Replace("Trigger", ""));
					}

					return null;
			
				default: return null;
			}
		}
		#endregion

		#region Triggers

		/// <summary>
		/// A trigger without an FBSProjectID is saved and attached to the configuration at once. A
		/// trigger with one is tagged with ParentConfigId, the current configuration's Id, and
		/// returned unsaved for later resolution. Any exception is logged and gives null.
		/// </summary>
		TriggerDTO ImportTrigger(XPathNavigator xml, ConfigurationDTO config, RepositoryDTO repo)
		{
			try
			{
				var trigger = CreateTrigger(xml, repo);

				if (trigger != null)
				{
					if (trigger.PlugIn.Properties.All(x => x.Name != "FBSProjectID"))
					{
						trigger = _configHelper.SaveTrigger(trigger, config);
						config = Continua.Import.Common.AddTriggerToConfiguration(trigger, config);
						return trigger;
					}

					trigger.PlugIn.Properties.Add(new PlugInPropertyDTO("ParentConfigId", config.Id.ToString()));
					return trigger;
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing trigger data into Continua CI: {0}", ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Repository trigger types need the RepositoryDTO from ImportRepository and yield null
		/// without it. Time and project-completion triggers are built from the XML alone.
		/// </summary>
		static TriggerDTO CreateTrigger(XPathNavigator xml, RepositoryDTO repo = null)
		{
			Trigger trigger = null;

			switch (xml.GetAttribute("type", XSINAMESPACE))
			{
				case "BazaarTrigger":
				case "FileTrigger":
				case "GitTrigger":
				case "MercurialTrigger":
				case "PerforceTrigger":
				case "SubversionTrigger":
				case "SurroundTrigger":
				case "VsTsTrigger":
				case "VaultTrigger":
					if (repo != null)
						trigger = new RepositoryTrigger(xml, repo);
					break;

				case "TimeTrigger":
					trigger = new TimeTrigger(xml);
					break;

				case "ProjectCompletionTrigger":
					trigger = new Triggers.ProjectCompletionTrigger(xml);
					break;

				default:
					return null;
			}

			return trigger != null ? trigger.ConvertToTriggerDTO() : null;
		}

		/// <summary>
		/// For each queued trigger, the FBSProjectID value is looked up among the ProjectDef
		/// ProjectID values in the full export to find that project's Name. It then finds the first
		/// configuration with that Name, swaps FBSProjectID for a ConfigurationID property and
		/// saves the trigger to the configuration named by ParentConfigId. A trigger is skipped
		/// without a message when any lookup finds nothing.
		/// </summary>
		void SaveDelayedTriggers(List<TriggerDTO> triggers, XPathDocument doc)
		{
			if (triggers == null || triggers.Count <= 0) return;

			HtmlWriter.WriteLine("<h2>Triggers</h2>");

			var nav = doc.CreateNavigator();

			foreach (var trigger in triggers)
			{
				try
				{
					// A copy is needed because the lambda reassigns the trigger, and C# does not
					// allow assigning a foreach iteration variable.
					var currentTrigger = trigger;
					var fBSProjectIDProperty = currentTrigger.PlugIn.Properties.FirstOrDefault(x => x.Name == "FBSProjectID");

					if (fBSProjectIDProperty == null) continue;

					var projNameNode = nav.SelectSingleNode(
						string.Format("ArrayOfProjectDef/ProjectDef[ProjectID='{0}']/Name", fBSProjectIDProperty.Value));

					if (projNameNode == null) continue;

					var fBSProjectName = projNameNode.Value;

					ConfigurationDTO config = null;

					With<IConfigurationService>(x =>
					{
						config = x.GetConfigurations().FirstOrDefault(y => y.Name == fBSProjectName);

						if (config == null) return;

						currentTrigger.PlugIn.Properties.Remove(fBSProjectIDProperty);

						currentTrigger.PlugIn.Properties.Add(new PlugInPropertyDTO("ConfigurationID",
							config.Id.ToString()));

						var parentConfigIdProperty = currentTrigger.PlugIn.Properties.FirstOrDefault(y => y.Name == "ParentConfigId");

						if (parentConfigIdProperty == null) return;

						var parentConfigId = parentConfigIdProperty.Value;

						var parentConfig = x.GetConfigurations().FirstOrDefault(y => y.Id.ToString() == parentConfigId);
						currentTrigger = _configHelper.SaveTrigger(currentTrigger, parentConfig);
					});
				}
				catch (Exception ex)
				{
					// Each trigger has its own try block, so one failure does not stop the
					// remaining triggers.
					Log.WriteLine("Unable to create trigger '{0}'. The following error occurred: {1}", trigger.Name, ex.Message);
				}
			}
		}
		#endregion

		#region Import Variables
		/// <summary>
		/// Uses the same per-project XPathDocument copy as ImportRepositoriesAndTriggers so that
		/// the absolute path stays within this project. A "Variables" heading is written for every
		/// project, followed by a note when no variable was created.
		/// </summary>
		void ImportVariables(XPathNavigator xml, ConfigurationDTO config)
		{
			try
			{
				if (config == null) return;

				var variableNodes = Continua.Import.Common.GetXmlIterator(
					new XPathDocument(new StringReader(xml.OuterXml)), "/ProjectDef/VariablesToSet/VariableDef");
			
				HtmlWriter.WriteLine("<h2>Variables</h2>");

				bool variableCreated = false;

				while (variableNodes.MoveNext())
				{
					if (ImportVariable(variableNodes.Current, config) != null)
					{
						variableCreated = true;
					}
				}

				if (!variableCreated)
				{
					HtmlWriter.WriteLine("<p>No variables were created.</p>");
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing variables into Continua CI: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Returns the created variable, or null when the Name element is missing or creation
		/// throws. Failures are logged with the variable and configuration names.
		/// </summary>
		ConfigurationVariableDTO ImportVariable(XPathNavigator xml, ConfigurationDTO config)
		{
			var variable = new ConfigurationVariableDTO();

			try
			{
				var nameNode = xml.SelectSingleNode("Name");

				if (nameNode == null)
				{
					Log.WriteLine("Unable to create variable with no name");
					return null;
				}

				var varName = nameNode.Value;
				// Sanitises the name and truncates it to 128 characters. A change is logged, so
				// two FBS names can end up as the same Continua name.
				var validName = ((Continua.Import.Common.EnsureValidAlphanumericPlusDash(varName)).SafeSubstring(0, 128));

				if (validName != varName)
				{
					Log.WriteLine("Variable with name '{0}' was renamed to '{1}' to fit required name format.", varName, validName);
				}

				variable.Name = validName;

				var valueNode = xml.SelectSingleNode("Value");
				// A missing Value element leaves the value null rather than empty.
				variable.Value = valueNode == null ? null : valueNode.Value;

				variable.ElementType = Continua.Common.Expressions.ElementType.String;

				var promptNode = xml.SelectSingleNode("Prompt");
				XPathNavigator promptTypeNode = null;

				if (promptNode != null) promptTypeNode = promptNode.SelectSingleNode("PromptType");

				// A prompt is applied only when both Prompt and its PromptType exist; a missing
				// Values element is passed as "".
				if (promptTypeNode != null)
				{
					var valuesNode = promptNode.SelectSingleNode("Values");
					var valuesNodeValue = valuesNode == null ? "" : valuesNode.Value;

					variable = ConfigHelper.GetVariablePromptType(variable, promptTypeNode.Value, valuesNodeValue);
				}

				var configVar = _configHelper.CreateConfigVariable(variable, config);

				return configVar;
			}
			catch (Exception ex)
			{
				var name = variable == null ? "" : variable.Name;

				Log.WriteLine("Unable to create Variable '{0}' for configuration '{1}'. The following error occurred: {2}",
					name, config.Name, ex.Message);
			}

			return null;
		}
		#endregion
	}
}
