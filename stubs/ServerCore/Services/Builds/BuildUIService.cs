// Stand-in for the server core: what the web front end's dashboard and build pages show, answered from the builds
// module's projects, configurations and builds kept in memory. This server records no unit tests for its builds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Server.Services
{
	public partial class BuildUIService : IBuildUIService
	{
		private readonly BuildServerData _data;
		private readonly Table<PropertyDTO> _properties;

		public BuildUIService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
			_properties = databaseFactory.Store.Table<PropertyDTO>();
		}

		public BuildDTO GetBuildSummaryById(int id, BuildSummaryFetchOptions fetchOptions, Paging changesetPaging = null)
		{
			var build = _data.Build(id).ToDTO();
			if (changesetPaging != null && changesetPaging.IsPaged)
			{
				build.Changesets = build.Changesets.Skip(changesetPaging.SkipCount).Take(changesetPaging.PageSize).ToList();
			}
			build.UnitTests = new PageableEnumeration<UnitTestDTO>(new List<UnitTestDTO>(), 0, Paging.Default);
			return build;
		}

		public bool BuildHasNewFailedUnitTests(int id)
		{
			_data.Build(id);
			return false;
		}

		/// <summary>
		/// The configuration (by name, slug or id) and, for the history and the dashboard, a page of its builds, newest first.
		/// </summary>
		public GlobalSummaryDTO GetConfigurationSummary(string projectSlug, string configuration, SummaryFetchType fetchType, Paging paging = null)
		{
			var project = _data.ProjectBySlug(projectSlug);
			Configuration found;
			lock (project.Configurations)
			{
				found = project.Configurations.FirstOrDefault(c => string.Equals(c.Name, configuration, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Slug, configuration, StringComparison.OrdinalIgnoreCase) || c.Id.ToString() == configuration);
			}
			ServiceHelpers.Require(found, "configuration", configuration);
			var builds = BuildsOf(found);
			var summary = new GlobalSummaryDTO
			{
				Configuration = new ConfigurationSummaryDTO { Id = found.Id, Name = found.Name, Project = project.ToEntity(), Permissions = BuildsData.PermissionsOf(project.Id, found.Id) }
			};
			if ((fetchType & (SummaryFetchType.History | SummaryFetchType.Dashboard)) != 0)
			{
				paging = paging ?? Paging.Default;
				var page = paging.IsPaged ? builds.Skip(paging.SkipCount).Take(paging.PageSize) : builds;
				summary.HistoryBuilds = new PageableEnumeration<BuildDTO>(page.Select(b => b.ToDTO()).ToList(), builds.Count, paging);
			}
			return summary;
		}

		/// <summary>
		/// Where the build's report of that name is: the file name its configuration's report definition gives, expanded
		/// for the build, in the build's workspace unless it is a full path.
		/// </summary>
		public string GetExpandedReportFilePath(int buildId, string reportName)
		{
			var build = _data.Build(buildId);
			BuildReportDefinitionDTO report;
			lock (build.Configuration.Reports)
			{
				report = build.Configuration.Reports.FirstOrDefault(r => r.Enabled && string.Equals(r.Name, reportName, StringComparison.OrdinalIgnoreCase));
			}
			ServiceHelpers.Require(report, "report", reportName);
			return Path.Combine(build.WorkspacePath, build.Expand(report.Filename).Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// What requeueing the stage would use: the version of the configuration the build ran with and the latest.
		/// This server's cleanup deletes whole builds, never some of a build's files.
		/// </summary>
		public StageRequeueDetailsDTO GetStageRequeueDetails(Guid stageId)
		{
			var found = BuildLifecycle.FindStage(_data, stageId);
			return new StageRequeueDetailsDTO
			{
				StageName = found.Item2.Name,
				BuildNumber = found.Item1.BuildNumber,
				BuildVersion = found.Item1.Version,
				ConfigurationVersion = found.Item1.ConfigurationVersion,
				LatestConfigurationVersion = found.Item1.Configuration.CurrentVersion()
			};
		}

		/// <summary>
		/// The page size the server property of that key (namespace and name) sets, when it is a positive number; else the default.
		/// </summary>
		public int GetPageSizeFromServerProperty(string propertyName)
		{
			var property = _properties.Find(p => string.Equals(p.Key, propertyName, StringComparison.OrdinalIgnoreCase));
			return int.TryParse(property?.Value, out var pageSize) && pageSize > 0 ? pageSize : Paging.DefaultPageSize;
		}

		public PageableEnumeration<UnitTestDTO> GetUnitTestsForBuild(int buildId, UnitTestSearchCriteria criteria, Paging paging)
		{
			_data.Build(buildId);
			return new PageableEnumeration<UnitTestDTO>(new List<UnitTestDTO>(), 0, paging ?? Paging.Default);
		}

		public PageableEnumeration<UnitTestSummaryDTO> GetUnitTestsSummaryForBuildPaged(int buildId, UnitTestSearchCriteria criteria, Paging paging)
		{
			_data.Build(buildId);
			return new PageableEnumeration<UnitTestSummaryDTO>(new List<UnitTestSummaryDTO>(), 0, paging ?? Paging.Default);
		}

		public IEnumerable<MetricTotalDTO> GetUnitTestMetrics(int buildId)
		{
			_data.Build(buildId);
			return new List<MetricTotalDTO>();
		}

		public PageableEnumeration<ProjectTileViewDTO> GetTileViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1)
		{
			return View(slug, paging, maxConfigurations, (p, configurations) => new ProjectTileViewDTO { Configurations = configurations.Select(c => Tile(c, new ConfigTileViewDTO())).ToList() });
		}

		public PageableEnumeration<ProjectDetailViewDTO> GetDetailViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1)
		{
			return View(slug, paging, maxConfigurations, (p, configurations) => new ProjectDetailViewDTO { Configurations = configurations.Select(c => Detail(c, new ConfigDetailViewDTO())).ToList() });
		}

		public PageableEnumeration<ProjectListViewDTO> GetListViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1)
		{
			return View(slug, paging, maxConfigurations, (p, configurations) => new ProjectListViewDTO
			{
				Configurations = configurations.Select(c =>
				{
					var view = Detail(c, new ConfigListViewDTO());
					var builds = BuildsOf(c);
					view.LastFinishedBuild = builds.FirstOrDefault(b => b.State.IsFinished())?.ToDTO();
					view.InitialisingBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Initialising).Select(b => b.ToDTO()).ToList();
					view.QueuedBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Pending).Select(b => b.ToDTO()).ToList();
					view.RunningBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Active).Select(b => b.ToDTO()).ToList();
					return view;
				}).ToList()
			});
		}

		public PageableEnumeration<ProjectBuildsViewDTO> GetBuildsViewData(string slug, Paging paging, int maxConfigurations = 0, DateTime? updatedSince = null, int configurationIdsHash = -1, CompletedBuildsFilter completedBuildsFilter = CompletedBuildsFilter.None)
		{
			return View(slug, paging, maxConfigurations, (p, configurations) => new ProjectBuildsViewDTO
			{
				Configurations = configurations.Select(c =>
				{
					var builds = BuildsOf(c);
					var view = Configuration(c, new ConfigBuildsViewDTO());
					view.CompletedBuilds = builds.Where(b => b.State.IsFinished()).Select(b => b.ToDTO()).ToList();
					view.InitialisingBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Initialising).Select(b => b.ToDTO()).ToList();
					view.PendingPromotionBuilds = new List<BuildDTO>();
					view.QueuedBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Pending).Select(b => b.ToDTO()).ToList();
					view.RunningBuilds = builds.Where(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Active).Select(b => b.ToDTO()).ToList();
					return view;
				}).ToList()
			});
		}

		public BuildStatisticsDTO GetBuildStatisticsData(bool showDisabledConfigs)
		{
			List<Build> builds;
			lock (_data)
			{
				builds = _data.Builds.Where(b => showDisabledConfigs || b.Configuration.Enabled).ToList();
			}
			return new BuildStatisticsDTO
			{
				Queued = builds.Count(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Pending),
				Running = builds.Count(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Initialising || BuildsData.SummaryOf(b.State) == BuildSummaryState.Active),
				Finished = builds.Count(b => b.State.IsFinished())
			};
		}

		/// <summary>
		/// One entry per configuration of the project (of every project when no slug is given), as CCTray reads it.
		/// </summary>
		public IEnumerable<CCTrayProjectDTO> GetCCTrayData(string slug)
		{
			List<Project> projects;
			lock (_data)
			{
				projects = string.IsNullOrEmpty(slug) ? _data.Projects.ToList() : new List<Project> { _data.ProjectBySlug(slug) };
			}
			return projects.SelectMany(p => p.Configurations.ToList()).Select(c =>
			{
				var builds = BuildsOf(c);
				var last = builds.FirstOrDefault(b => b.State.IsFinished());
				return new CCTrayProjectDTO
				{
					Name = c.Project.Name + " :: " + c.Name,
					ProjectSlug = c.Project.Slug,
					ConfigSlug = c.Slug,
					Activity = builds.Any(b => !b.State.IsFinished()) ? "Building" : "Sleeping",
					LastBuildStatus = last == null ? "Unknown" : last.State.IsSuccess() ? "Success" : "Failure",
					LastBuildLabel = last?.Version,
					LastBuildTime = last?.Finished ?? DateTime.MinValue
				};
			}).ToList();
		}

		public ConfigurationStatisticsDTO GetConfigStatistics(string projectSlug, string configurationName)
		{
			return Statistics(_data.ConfigurationByName(_data.ProjectBySlug(projectSlug).Id, configurationName));
		}

		/// <summary>
		/// The project with the slug (or every project, paged, when none is given), each with its enabled configurations
		/// (at most maxConfigurations when that is set) as the view shows them.
		/// </summary>
		private PageableEnumeration<T> View<T>(string slug, Paging paging, int maxConfigurations, Func<Project, IEnumerable<Configuration>, T> view) where T : ProjectViewDTO
		{
			List<Project> projects;
			lock (_data)
			{
				projects = string.IsNullOrEmpty(slug) ? _data.Projects.ToList() : new List<Project> { _data.ProjectBySlug(slug) };
			}
			var paged = ServiceHelpers.Page(projects, paging, p => p.Name);
			var items = paged.Items.Select(p =>
			{
				var configurations = p.Configurations.ToList().Where(c => c.Enabled || (paging?.ShowDisabledConfigs ?? false));
				var dto = view(p, maxConfigurations > 0 ? configurations.Take(maxConfigurations) : configurations);
				dto.Id = p.Id;
				dto.Name = p.Name;
				dto.Slug = p.Slug;
				return dto;
			}).ToList();
			return new PageableEnumeration<T>(items, paged.TotalCount, paging ?? Paging.Default);
		}

		private T Configuration<T>(Configuration configuration, T view) where T : ConfigViewDTO
		{
			var builds = BuildsOf(configuration);
			view.Id = configuration.Id;
			view.Updated = true;
			view.Name = configuration.Name;
			view.Enabled = configuration.Enabled;
			view.CanEdit = true;
			view.CanStart = configuration.Enabled;
			view.CanStop = builds.Any(b => !b.State.IsFinished());
			return view;
		}

		private T Tile<T>(Configuration configuration, T view) where T : ConfigTileViewDTO
		{
			var builds = BuildsOf(configuration);
			Configuration(configuration, view);
			view.InitialisingBuildsCount = builds.Count(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Initialising);
			view.QueuedBuildsCount = builds.Count(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Pending);
			view.RunningBuildsCount = builds.Count(b => BuildsData.SummaryOf(b.State) == BuildSummaryState.Active);
			view.LastBuild = builds.FirstOrDefault()?.ToDTO();
			return view;
		}

		private T Detail<T>(Configuration configuration, T view) where T : ConfigDetailViewDTO
		{
			Tile(configuration, view);
			view.Statistics = Statistics(configuration);
			return view;
		}

		private ConfigurationStatisticsDTO Statistics(Configuration configuration)
		{
			var finished = BuildsOf(configuration).Where(b => b.State.IsFinished()).ToList();
			return new ConfigurationStatisticsDTO
			{
				Success = finished.Count(b => b.State.IsSuccess()),
				Failure = finished.Count(b => !b.State.IsSuccess()),
				Total = finished.Count,
				BuildTimes = finished.Where(b => b.Started.HasValue).Sum(b => (b.Finished.Value - b.Started.Value).Ticks),
				TimeOnQueue = finished.Where(b => b.Started.HasValue).Sum(b => (b.Started.Value - b.Created).Ticks)
			};
		}

		/// <summary>
		/// The configuration's builds, newest first.
		/// </summary>
		private List<Build> BuildsOf(Configuration configuration)
		{
			lock (_data)
			{
				return _data.Builds.Where(b => b.Configuration == configuration).OrderByDescending(b => b.Id).ToList();
			}
		}
	}
}
