/*
 * Builds Continua triggers for a configuration from the /project/triggers element of a Jenkins
 * project document. ImportTriggersFromXml looks for a timer trigger and a polling (SCM) trigger. A
 * timer becomes one placeholder daily trigger, and polling becomes one repository trigger per
 * repository already imported. Each trigger is saved through ConfigHelper.SaveTrigger, and only
 * non-null results are returned, so the repository import has to run first because repository
 * triggers reference each repository's Id.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Continua.Import;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportJenkins
{
	class ImportTriggers: JenkinsImport
	{
		/// <summary>
		/// Saves each built trigger against the configuration.
		/// </summary>
		private readonly ConfigHelper _ch;
		public ImportTriggers(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
			_ch = new ConfigHelper(conn, logPath, htmlPath);
		}

		public List<TriggerDTO> ImportTriggersFromXml(XPathDocument doc, ConfigurationDTO configuration, List<RepositoryDTO> repositories)
		{
			var triggersIterator = Common.GetXmlIterator(doc, "/project/triggers");
			// Only the first triggers element is read; its children are then looked up by Jenkins
			// class name.
			triggersIterator.MoveNext();
			var triggerNode = triggersIterator.Current;
			var triggerList = new List<TriggerDTO>();

			var jenkinsTimerTrigger = triggerNode.SelectSingleNode("hudson.triggers.TimerTrigger");
			if (jenkinsTimerTrigger != null)
			{
				TriggerDTO t = ImportTimerTrigger(jenkinsTimerTrigger, configuration);
				if (t != null) triggerList.Add(t);
			}

			var jenkinsRepoTrigger = triggerNode.SelectSingleNode("hudson.triggers.SCMTrigger");
			if (jenkinsRepoTrigger != null)
			{
				List<TriggerDTO> tList = ImportRepositoryTrigger(jenkinsRepoTrigger, configuration, repositories);
				if (tList != null)
				{
					foreach (var t in tList)
						triggerList.Add(t);
				}
			}

			return triggerList;
		}

		/// <summary>
		/// Returns null when the spec is empty or saving throws. The Jenkins schedule in spec is
		/// not parsed: any non-empty spec produces the same trigger, repeating every day at
		/// midnight UTC, and the report asks the user to adjust it.
		/// </summary>
		private TriggerDTO ImportTimerTrigger(XPathNavigator triggerNode, ConfigurationDTO configuration)
		{
			if (!string.IsNullOrEmpty(triggerNode.SelectSingleNode("spec").Value))
			{
				try
				{
					Log.WriteLine("Importing timer trigger for configuration '{0}'", configuration.Name);
					var trigger = new TriggerDTO
					{
						Name = "Daily Trigger",
						Priority = BuildPriority.Normal,
						Enabled = true,
						ForceRepositoryCheck = true
					};
					var plugin = new PlugInDTO
					{
						Properties = new List<PlugInPropertyDTO>(),
						Name = "Daily"
					};

					plugin.Properties.Add(new PlugInPropertyDTO("Repeat", "EveryDay"));
					plugin.Properties.Add(new PlugInPropertyDTO("RepeatInterval", "1")); 
					plugin.Properties.Add(new PlugInPropertyDTO("Time", "00:00:00Z")); 
					trigger.PlugIn = plugin;
					trigger = _ch.SaveTrigger(trigger, configuration);
					if (trigger != null)
					{
						Log.WriteLine("Successfully imported a daily time trigger for configuration '{0}'. The time and date trigger settings could not be imported. Review the trigger and configure the settings as necessary.", configuration.Name);
						HtmlWriter.WriteLine("<h2>Daily Trigger '{0}' Created</h2>", trigger.Name);
						HtmlWriter.WriteLine("<p>The periodic build trigger settings could not be imported into Continua. As a placeholder, Continua has created a daily trigger that will need to be configured to match your Jenkins periodic build trigger logic. This trigger can be found in the triggers section under Edit Configuration.</p>");
					}
					return trigger;
				}
				catch (Exception ex)
				{
					Log.WriteLine("The following error occurred adding the daily trigger to Continua for configuration '{0}': {1}", configuration.Name, ex.Message);
				}
			}
			return null;
		}

		private List<TriggerDTO> ImportRepositoryTrigger(XPathNavigator triggerNode, ConfigurationDTO configuration, List<RepositoryDTO> repositories)
		{
			var triggerList = new List<TriggerDTO>();

			// An empty polling spec means no triggers are created; the polling schedule itself is
			// never carried over.
			if (!string.IsNullOrEmpty(triggerNode.SelectSingleNode("spec").Value))
			{
				// Repository import returns null when it fails, so a null list yields no
				// repository triggers.
				foreach (RepositoryDTO repo in repositories ?? new List<RepositoryDTO>())
				{
					// Each repository gets its own try block, so one failed save is logged and the
					// remaining repositories still get triggers.
					try
					{
						Log.WriteLine("Importing repository trigger for configuration '{0}'", configuration.Name);
						var trigger = new TriggerDTO
						{
							Name = $"Trigger for '{repo.Name}'",
							Priority = BuildPriority.Normal,
							Enabled = true,
							ForceRepositoryCheck = true
						};
						var plugin = new PlugInDTO
						{
							Properties = new List<PlugInPropertyDTO>(),
							Name = "Repository"
						};

						// Links the trigger to the repository by Id, so the repositories passed in
						// must be ones returned from a save.
						plugin.Properties.Add(new PlugInPropertyDTO("RepositoryId", repo.Id.ToString()));
						plugin.Properties.Add(new PlugInPropertyDTO("QuietPeriod", "5"));
						plugin.Properties.Add(new PlugInPropertyDTO("TriggerBranchType", "AllBranches"));
						plugin.Properties.Add(new PlugInPropertyDTO("OnlyNotifyTriggeringUsers", "false"));

						trigger.PlugIn = plugin;
						trigger = _ch.SaveTrigger(trigger, configuration);
						if (trigger != null)
						{
							Log.WriteLine("Successfully imported a repository trigger for repository '{0}' on configuration '{1}'", repo.Name, configuration.Name);
							HtmlWriter.WriteLine("<h2>{0} - Repository Trigger Created</h2>", trigger.Name);
							HtmlWriter.WriteLine( "<p>Continua has created a repository trigger which will start a build whenever a changeset is detected. Continua handles automatic detection of changesets so any polling schedule settings in Jenkins are not required in Continua.</p>");
							triggerList.Add(trigger);
						}
					}
					catch (Exception ex)
					{
						Log.WriteLine("The following error occurred adding the repository trigger to Continua for configuration '{0}': {1}", configuration.Name, ex.Message);
					}
				}
			}
			return triggerList;
		}
	}
}
