/*
 * Turns the scm elements of a Jenkins project document into saved repositories on a Continua
 * configuration. ImportRepositoriesFromXml walks the /project/scm nodes and dispatches on each
 * node's class attribute to one of four importers. Subversion and Git can yield several
 * repositories, one per location or remote, while Mercurial and Perforce yield at most one. Each
 * importer builds a RepositoryDTO with a named plug-in and property list, attaches the
 * configuration, and hands it to RepositoryHelper.SaveRepository, keeping only the non-null
 * results it returns. Progress and errors go to Log, and user-facing notes about what did or
 * didn't carry over go to HtmlWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.API.PlugIns;

namespace ImportJenkins
{
	class ImportRepositories : JenkinsImport
	{
		/// <summary>
		/// Persists each built repository, using the same connection and log paths given to this
		/// importer.
		/// </summary>
		private readonly RepositoryHelper _rh;
		public ImportRepositories(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
		{
			_rh = new RepositoryHelper(conn, logPath, htmlPath);
		}

		/// <summary>
		/// Returns the saved repositories in document order, or null if anything throws that the
		/// per-type importers let through, so callers must allow a null list. An scm class the
		/// switch doesn't match, such as a project with no source control, adds nothing.
		/// </summary>
		public List<RepositoryDTO> ImportRepositoriesFromXml(XPathDocument doc, ConfigurationDTO configuration)
		{
			try
			{
				// Each loop pass hands the iterator itself to an importer, which reads the current
				// scm node from it.
				var scmIterator = Common.GetXmlIterator(doc, "/project/scm");
				var repositoryList = new List<RepositoryDTO>();
				while (scmIterator.MoveNext())
				{
					RepositoryDTO repository = null;
					// The class attribute holds the Jenkins plug-in type name and is compared
					// exactly, so any other value is skipped without a log entry.
					switch (scmIterator.Current.GetAttribute("class", ""))
					{
						case "hudson.scm.SubversionSCM":
							foreach (var repo in ImportSubversion(scmIterator, configuration))
								repositoryList.Add(repo);
							break;
						case "hudson.plugins.git.GitSCM":
							foreach (var repo in ImportGit(scmIterator, configuration))
								repositoryList.Add(repo);
							break;
						case "hudson.plugins.mercurial.MercurialSCM":
							repository = ImportMercurial(scmIterator, configuration);
							if (repository != null) repositoryList.Add(repository);
							break;
						case "hudson.plugins.perforce.PerforceSCM":
							repository = ImportPerforce(scmIterator, configuration);
							if (repository != null) repositoryList.Add(repository);
							break;
					}
				}
				return repositoryList;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred adding repositories to the configuration '{0}': {1}", configuration.Name, ex.Message);
			}
			// Reached only after an exception, so null here signals failure to the caller.
			return null;
		}

		/// <summary>
		/// Creates one Subversion repository per child of the scm node's locations element. If
		/// locations is absent, SelectSingleNode returns null and the chained SelectChildren
		/// throws, which the catch below turns into a null result.
		/// </summary>
		private List<RepositoryDTO> ImportSubversion (XPathNodeIterator iterator,ConfigurationDTO configuration)
		{
			try
			{
				var repositoryList = new List<RepositoryDTO>();
				// Holds only the names used within this call; names of repositories already on the
				// configuration are not checked here.
				var existingRepoNames = new List<string>();
				var repoIterator = iterator.Current.SelectSingleNode("locations")
					.SelectChildren(XPathNodeType.All);
				while (repoIterator.MoveNext())
				{
					var htmlLog = "";
					var current = repoIterator.Current;
					var repository = new RepositoryDTO();
					// Every location starts from the same base name, so from the second location
					// on, the loop below has to add a suffix.
					var repoName = $"Subversion-{configuration.Name}";

					// Make sure repository names aren't duplicated
					if (existingRepoNames.Exists(x => x.Equals(repoName, StringComparison.OrdinalIgnoreCase)))
					{
						// Add underscore
						int z = 1;
						var moddedName = repoName;
						// Suffixes count up from 1 until an unused name turns up. With base B
						// already used, the second location becomes B_1; for the third, B and B_1
						// are both taken, so z runs on to 2 and the name becomes B_2.
						while (existingRepoNames.Exists(x => x.Equals(moddedName, StringComparison.OrdinalIgnoreCase)))
						{
							moddedName = $"{repoName}_{z}";
							z++;
						}
						repoName = moddedName;
					}
					repository.Name = repoName;
					existingRepoNames.Add(repoName);

					htmlLog = $"<h2>{repository.Name} - Subversion Repository Created</h2>";
					repository.Description = $"Subversion repository imported from Jenkins";
					repository.Interval = 0;
					// excludedRegions is read from the scm node, not from the location, so every
					// location receives the same exclude patterns, copied as raw text.
					if (iterator.Current.SelectSingleNode("excludedRegions") != null)
					{
						repository.ChangesetExcludePatterns = iterator.Current.SelectSingleNode("excludedRegions").Value;
						htmlLog += $"<p>Exclude patterns have been transferred over to repository '{repository.Name}'. Continua uses ant patterns for matching exclude patterns to files and folders. These exclude patterns may need to be configured to work correctly with this repository.</p>";
					}
					var properties = new List<PlugInPropertyDTO>();
					// A location with no remote element makes .Value throw, which ends the loop;
					// the remaining locations are not imported and the method returns null.
					var repoUrl = current.SelectSingleNode("remote").Value;
					properties.Add(new PlugInPropertyDTO("RepositoryURL", repoUrl));

					repository.PlugIn = new PlugInDTO("Subversion", properties);
					repository.SkipValidation = true;
					repository.Enabled = true;
					repository.Configuration = new EntityDTO(configuration.Id, configuration.Name);
					// The DTO returned by the save replaces the local one; when it is null, the
					// location is neither logged, written to the report, nor returned.
					repository = _rh.SaveRepository(repository);
					if (repository != null)
					{
						Log.WriteLine("The subversion repository '{0}' was successfully added to the configuration '{1}'", repository.Name, configuration.Name);
						HtmlWriter.WriteLine(htmlLog);
						repositoryList.Add(repository);
					}
				}

				// The general notes are written once per scm node, and only when at least one
				// location was saved.
				if (repositoryList.Any())
				{
					HtmlWriter.WriteLine("<p>When importing a subversion repository from Jenkins to Continua, the 'Local module directory' and 'Check-out Strategy' options are not carried over as all checkouts are handled automatically in Continua.</p>");
					HtmlWriter.WriteLine("<p>The following properties were not imported into Continua:<ul><li>Included Regions</li><li>Excluded Users</li><li>Excluded Commit Messages</li><li>Exclusion revprop name</li></ul></p>");
				}

				return repositoryList;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred adding a subversion repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Creates one Git repository per child of userRemoteConfigs. Each remote has its own try
		/// block, so a remote that throws is logged and skipped while the others still import. A
		/// missing userRemoteConfigs element throws before the loop, outside that try, and is
		/// caught by ImportRepositoriesFromXml instead.
		/// </summary>
		private List<RepositoryDTO> ImportGit (XPathNodeIterator iterator, ConfigurationDTO configuration)
		{
			var repositoryList = new List<RepositoryDTO>();
			var repoIterator = iterator.Current.SelectSingleNode("userRemoteConfigs").SelectChildren(XPathNodeType.All);
			var existingRepoNames = new List<string>();
			while (repoIterator.MoveNext())
			{
				try
				{
					var repository = new RepositoryDTO();
					var current = repoIterator.Current;
					var properties = new List<PlugInPropertyDTO>();

					// SelectSingleNode returns null when "name" is absent; a missing or empty
					// name falls back to "Git-{configuration}".
					var repoName = current.SelectSingleNode("name")?.Value;
					if (string.IsNullOrEmpty(repoName)) repoName = $"Git-{configuration.Name}";

					// Make sure repository names aren't duplicated
					if (existingRepoNames.Exists(x => x.Equals(repoName, StringComparison.OrdinalIgnoreCase)))
					{
						// Add underscore
						int z = 1;
						var moddedName = repoName;
						// Same suffix scheme as Subversion; here it only matters when two remotes
						// share a name, or when several lack one and fall back to the same
						// default.
						while (existingRepoNames.Exists(x => x.Equals(moddedName, StringComparison.OrdinalIgnoreCase)))
						{
							moddedName = $"{repoName}_{z}";
							z++;
						}
						repoName = moddedName;
					}
					repository.Name = repoName;
					// The name is recorded after suffixing, so later remotes are compared against
					// the final name.
					existingRepoNames.Add(repoName);

					var htmlLog = $"<h2>{repository.Name} - Git Repository Created</h2>";

					if (iterator.Current.SelectSingleNode("excludedRegions") != null)
					{
						repository.ChangesetExcludePatterns = iterator.Current.SelectSingleNode("excludedRegions").Value;
						htmlLog += $"<p>Exclude patterns have been transferred over to repository '{repository.Name}'. Continua uses ant patterns for matching exclude patterns to files and folders. These exclude patterns may need to be configured to work correctly with this repository.</p>";
					}

					// url is required: a remote without it throws, and the catch below skips that
					// remote.
					properties.Add(new PlugInPropertyDTO("RepositoryURL", current.SelectSingleNode("url").Value));

					// A non-empty refspec turns on fetching of other refs and passes the refspec
					// text through unchanged.
					if (current.SelectSingleNode("refspec") != null && !string.IsNullOrEmpty(current.SelectSingleNode("refspec").Value))
					{
						properties.Add(new PlugInPropertyDTO("FetchOtherRefs", "true"));
						properties.Add(new PlugInPropertyDTO("OtherRefs", current.SelectSingleNode("refspec").Value));
					}

					// Only the exact text "true" enables recursive submodules; the flag is read
					// from the scm node, so it applies to every remote.
					if (iterator.Current.SelectSingleNode("recursiveSubmodules") != null && iterator.Current.SelectSingleNode("recursiveSubmodules").Value == "true")
					{
						properties.Add(new PlugInPropertyDTO("Recursive", "true"));
					}

					repository.Description = $"Git repository imported from Jenkins";
					repository.Interval = 0;

					// All branches are monitored; the Jenkins branch spec only chooses the default
					// branch.
					properties.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));

					// Uses only the first BranchSpec's name, taken from the scm node and shared by
					// all remotes. If any step of this path is missing or the name is empty, the
					// default branch falls back to "default".
					if (iterator.Current.SelectSingleNode("branches") != null
						&& iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec") != null
						&& iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec").SelectSingleNode("name") != null
						&& !string.IsNullOrEmpty(iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec").SelectSingleNode("name").Value))
					{
						// The name is copied exactly as written in Jenkins, with no reformatting.
						var defaultBranch = iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec").SelectSingleNode("name").Value;
						properties.Add(new PlugInPropertyDTO("DefaultBranch", defaultBranch));
					}
					else
					{
						properties.Add(new PlugInPropertyDTO("DefaultBranch", "default"));
					}

					repository.PlugIn = new PlugInDTO("Git", properties);
					repository.SkipValidation = true;
					repository.Enabled = true;
					repository.Configuration = new EntityDTO(configuration.Id, configuration.Name);
					repository = _rh.SaveRepository(repository);
					if (repository != null)
					{
						repositoryList.Add(repository);
						HtmlWriter.WriteLine(htmlLog);
					}
				}
				catch (Exception ex)
				{
					Log.WriteLine("The following error occurred adding a git repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
				}
			}

			// The credentials note is written once, after all remotes, and only if some repository
			// was saved.
			if (repositoryList.Any()) HtmlWriter.WriteLine("<p>To finish configuring this Git repository you will need to enter your Git username and password in the repositories section of the configuration editor.</p>");
			return repositoryList;
		}

		/// <summary>
		/// Creates at most one Mercurial repository from the scm node itself, named after the
		/// configuration; unlike Subversion and Git, no name de-duplication is applied.
		/// </summary>
		private RepositoryDTO ImportMercurial (XPathNodeIterator iterator, ConfigurationDTO configuration)
		{
			try
			{
				var htmlLog = "";
				var repository = new RepositoryDTO();
				var current = iterator.Current;
				repository.Name = $"Mercurial-{configuration.Name}";
				htmlLog = $"<h2>{repository.Name} - Mercurial Repository Created</h2>";

				repository.Description = $"Mercurial repository imported from Jenkins";
				repository.Interval = 0;
				var properties = new List<PlugInPropertyDTO>();

				// Without a source element, SourcePath is simply left out of the plug-in
				// properties.
				if (current.SelectSingleNode("source") != null)
				{
					properties.Add(new PlugInPropertyDTO("SourcePath", current.SelectSingleNode("source").Value));
				}

				if (current.SelectSingleNode("modules") != null)
				{
					var excludes = current.SelectSingleNode("modules").Value;
					// Converts the comma- or space-separated module list into one pattern per
					// line. The comma-space pair is replaced first so it yields a single newline
					// rather than two, so "a, b c,d" becomes "a\nb\nc\nd".
					excludes = excludes.Replace(", ", "\n").Replace(" ", "\n").Replace(",", "\n");
					repository.ChangesetExcludePatterns = excludes;
					htmlLog += $"<p>Modules have been imported into this repository's exclude property which uses Ant patterns to exclude files and folders. Please check these values match against the ant values correctly.</p>";
				}

				// A non-empty branch limits monitoring to that single branch; otherwise all
				// branches are monitored, with "default" as the default branch.
				if (current.SelectSingleNode("branch") != null && !string.IsNullOrEmpty(current.SelectSingleNode("branch").Value))
				{
					properties.Add(new PlugInPropertyDTO("BranchMonitorType", "SingleBranch"));
					properties.Add(new PlugInPropertyDTO("Branch", current.SelectSingleNode("branch").Value));
				}
				else
				{
					properties.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));
					properties.Add(new PlugInPropertyDTO("DefaultBranch", "default"));
				}

				repository.PlugIn = new PlugInDTO("Mercurial", properties);
				repository.SkipValidation = true;
				repository.Enabled = true;
				repository.Configuration = new EntityDTO(configuration.Id, configuration.Name);
				repository = _rh.SaveRepository(repository);
				// The notes are written only when the save returned a repository; the method
				// returns whatever the save returned, null included.
				if (repository != null)
				{
					htmlLog += $"<p>To finish configuring this Mercurial repository you will need to enter your Mercurial username and password in the repositories section of the configuration editor.</p>";
					htmlLog += $"<p>The property 'Mercurial Version' could not be imported into Continua as Continua specifies this using Property Collectors. If Continua cannot find your installation of mercurial, then you may need to add it to the property collector under the administration section.</p>";
					htmlLog += $"<p>The property 'Clean Build' is not required in Continua. Each build run in Continua always registers its own artifacts and will never be contaminated by old builds.</p>";
					HtmlWriter.WriteLine(htmlLog);
				}
				return repository;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred adding a mercurial repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Creates at most one Perforce repository. P4PORT is the only required field, and the user
		/// name and password are copied when present.
		/// </summary>
		private RepositoryDTO ImportPerforce (XPathNodeIterator iterator, ConfigurationDTO configuration)
		{
			try
			{
				var htmlLog = "";
				var repository = new RepositoryDTO();
				var current = iterator.Current;
				repository.Name = $"Perforce-{configuration.Name}";
				repository.Description = $"Perforce repository imported from Jenkins";
				repository.Interval = 0;

				string p4Passwd = null;
				string p4User = null;

				var properties = new List<PlugInPropertyDTO>();
				if (current.SelectSingleNode("p4User") != null)
				{
					p4User = current.SelectSingleNode("p4User").Value;
					properties.Add(new PlugInPropertyDTO("UserName", p4User));
				}
				if (current.SelectSingleNode("p4Passwd") != null)
				{
					p4Passwd = current.SelectSingleNode("p4Passwd").Value;
					properties.Add(new PlugInPropertyDTO("Password", p4Passwd));
				}
				// Without p4Port the method logs and returns null before anything is saved or
				// written to the HTML report.
				if (current.SelectSingleNode("p4Port") != null)
				{
					properties.Add(new PlugInPropertyDTO("Server", current.SelectSingleNode("p4Port").Value));
				}
				else
				{
					Log.WriteLine("Perforce repository '{0}' could not be created as the field 'P4PORT' is required to create a perforce repository", repository.Name);
					return null;
				}

				// The heading is set here, after the port check, replacing the empty initial
				// value.
				htmlLog = $"<h2>{repository.Name} - Perforce Repository Created</h2>";
				// projectPath is copied as the view map text unchanged; without it, the report
				// gets a note that only View Maps are supported.
				if (current.SelectSingleNode("projectPath") != null) properties.Add(new PlugInPropertyDTO("ViewMaps", current.SelectSingleNode("projectPath").Value));
				else htmlLog += $"<p>Continua only accepts the Client View Type 'View Maps', not 'View Map from File' or 'Stream'. If your 'Client View Type' has been configured to either of these settings then your Perforce repository will need to be configured to use View Maps.</p>";

				repository.PlugIn = new PlugInDTO("Perforce", properties);
				if (current.SelectSingleNode("excludedFiles") != null) repository.ChangesetExcludePatterns = current.SelectSingleNode("excludedFiles").Value;
				repository.SkipValidation = true;
				repository.Enabled = true;
				repository.Configuration = new EntityDTO(configuration.Id, configuration.Name);
				repository = _rh.SaveRepository(repository);

				if (repository != null)
				{
					// The note asking for credentials is added when either element was missing
					// altogether; an element that is present but empty does not trigger it.
					if (p4Passwd == null || p4User == null) htmlLog += $"<p>To finish configuring this Perforce repository you will need to enter your Perforce username and password in the repositories section of the configuration editor.</p>";

					HtmlWriter.WriteLine(htmlLog);
				}
				return repository;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred adding a perforce repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
				return null;
			}
		}
	}
}
