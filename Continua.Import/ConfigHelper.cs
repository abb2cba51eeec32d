using System;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Import
{
	/// <summary>
	/// Creates configurations and what they hold: variables, stages and triggers. Each method logs
	/// its own errors and returns null when the server refused.
	/// </summary>
	public class ConfigHelper : ContinuaImport
	{
		const string STAGENAME = "Build";

		public ConfigHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
		}

		public ConfigurationDTO InitialiseConfiguration(string name, string description, string versionFormat, SecurableEntityDTO project, bool enabled = true)
		{
			return new ConfigurationDTO(name, description)
			{
				VersionFormat = versionFormat,
				Project = project,
				Enabled = enabled
			};
		}

		/// <summary>
		/// Creates the configuration and returns it as the server holds it, without its stages.
		/// </summary>
		public ConfigurationDTO CreateConfiguration(ConfigurationDTO config)
		{
			try
			{
				var details = new ConfigurationDetailsDTO
				{
					Name = config.Name,
					Description = config.Description,
					Enabled = config.Enabled,
					Project = config.Project
				};

				ConfigurationDTO created = null;
				With<IConfigurationService>(x =>
				{
					var name = x.AddConfigurationDetails(details);
					created = x.GetConfigurationByName(config.Project.Id, name);
				});
				created.Stages = null;

				Log.WriteLine("Created new configuration '{0}' in project '{1}'.", created.Name, config.Project.Name);
				HtmlWriter.WriteLine("<h2>{0} - Configuration Created</h2>", created.Name);
				if (!created.Enabled)
				{
					HtmlWriter.WriteLine("<p>The configuration '{0}' has been created disabled, as it was disabled before the import.</p>", created.Name);
				}

				return created;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create configuration '{0}'. The following error occurred: {1}", config.Name, ex.Message);
				return null;
			}
		}

		public ConfigurationVariableDTO CreateConfigVariable(ConfigurationVariableDTO variable, ConfigurationDTO config)
		{
			try
			{
				ConfigurationVariableDTO created = null;
				With<IConfigurationService>(x => created = x.AddConfigurationVariable(variable, config.Id, config.Name));

				Log.WriteLine("Created variable '{0}' on configuration '{1}'.", created.Name, config.Name);
				return created;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create variable '{0}' on configuration '{1}'. The following error occurred: {2}", variable.Name, config.Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Gives the configuration one stage holding the serialised actions (see ActionSerializer).
		/// </summary>
		public StageDefinitionDTO CreateStage(ConfigurationDTO config, string serializedActions)
		{
			try
			{
				var stage = new StageDefinitionDTO
				{
					Name = STAGENAME,
					Order = 0,
					Enabled = true,
					Actions = serializedActions
				};

				With<IConfigurationService>(x => x.UpdateStagesForConfig(config.Id, new[] { stage }));

				Log.WriteLine("Created stage '{0}' on configuration '{1}'.", stage.Name, config.Name);
				return stage;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create a stage on configuration '{0}'. The following error occurred: {1}", config.Name, ex.Message);
				return null;
			}
		}

		public TriggerDTO SaveTrigger(TriggerDTO trigger, ConfigurationDTO config)
		{
			try
			{
				TriggerDTO saved = null;
				With<IConfigurationService>(x => saved = x.SaveTrigger(config.Project.Id, config.Name, trigger));

				Log.WriteLine("Created trigger '{0}' on configuration '{1}'.", saved.Name, config.Name);
				return saved;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create trigger '{0}'. The following error occurred: {1}", trigger.Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Sets how the variable is prompted for. The prompt type is a PlugInPropertyType name
		/// (ignoring case; anything else prompts with a text box), and the values are the options of
		/// a list, one a line.
		/// </summary>
		public static ConfigurationVariableDTO GetVariablePromptType(ConfigurationVariableDTO variable, string promptType, string values)
		{
			PlugInPropertyType type;
			if (!Enum.TryParse(promptType, true, out type) || !Enum.IsDefined(typeof(PlugInPropertyType), type))
			{
				type = PlugInPropertyType.Text;
			}

			variable.PromptType = type;

			var options = (values ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (options.Any())
			{
				variable.OptionListLabels = options;
				variable.OptionListValues = options;
			}

			return variable;
		}
	}
}
