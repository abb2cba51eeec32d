/*
 * Gathers a build's data for a build page section. The build-less constructor starts every
 * collection empty. The build constructor takes status history, unit tests, a metrics summary and
 * reports from the build and rewrites changeset comment links. The remaining overloads chain to
 * the build constructor and then add a stage id, artifacts marked as viewable or not, changeset
 * file counts, or issues with regenerated links.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared;
using System;
using Continua.Web.Builds.Utils;
using Continua.Shared.Utils;

namespace Continua.Web.Builds.Models
{
	public class BuildSectionModel
	{
		/// <summary>
		/// Build stays null here, and every collection starts empty rather than null.
		/// </summary>
		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
		{
			this.TimeZoneOffsetInfo = timeZoneOffsetInfo;
			this.Comments = new List<CommentModel>();
			this.StatusHistory = new List<BuildStatusDTO>();
			this.Issues = new List<IssueDTO>();
			this.Reports = new List<BuildReportDefinitionDTO>();
			this.Artifacts = PageableEnumeration<ArtifactDTO>.Empty;
			this.UnitTests = PageableEnumeration<UnitTestDTO>.Empty;
			this.UnitTestSummary = new UnitTestsSummary();
		}

		/// <summary>
		/// Comments starts empty, while Issues and Artifacts are not set and stay null unless a
		/// chaining overload assigns them. Build.Changesets must be non-null, because Any() is
		/// called on it.
		/// </summary>
		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build)
		{
			this.TimeZoneOffsetInfo = timeZoneOffsetInfo;
			this.Build = build;
			this.Comments = new List<CommentModel>();
			this.StatusHistory = build.StatusHistory;
			this.UnitTests = build.UnitTests;
			this.UnitTestSummary = new UnitTestsSummary(build.Metrics);
			this.Reports = build.Reports ?? new List<BuildReportDefinitionDTO>();
			if (this.Build.Changesets.Any())
				RepositoryHelpers.ChangesetCommentLinks(this.Build.Changesets);
		}

		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, Guid? stageId)
			: this(timeZoneOffsetInfo, build)
		{
			this.StageId = stageId;
		}

		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, PageableEnumeration<ArtifactDTO> artifacts)
			: this(timeZoneOffsetInfo, build)
		{
			this.Artifacts = artifacts;
			// An artifact is viewable if it names a viewer type or if FileUtilities accepts its
			// file name. For example, a null ViewerType with an accepted file name gives true.
			foreach (var artifact in artifacts)
			{
				artifact.Viewable = !string.IsNullOrEmpty(artifact.ViewerType) || FileUtilities.IsViewable(artifact.FileName);
			}
		}

		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, PageableEnumeration<ChangesetDTO> changes) : this(timeZoneOffsetInfo, build)
		{
			// Each changeset on the page is matched by Id against the build's changesets and its
			// FileCount is copied across. Every id in changes must therefore exist in
			// Build.Changesets.
			foreach (var change in changes)
				this.Build.Changesets.FirstOrDefault(x => x.Id == change.Id).FileCount = change.FileCount;
		}

		public BuildSectionModel(TimeZoneOffsetInfo timeZoneOffsetInfo, BuildDTO build, IEnumerable<IssueDTO> issues) : this(timeZoneOffsetInfo, build)
		{
			// Regenerate Cross-Import and Issue Tracker link templates on these because the DTO was serialized
			foreach (var item in issues)
			{
				// The issue's dictionary must not already hold an "id" key, because Dictionary.Add
				// throws on a duplicate key.
				Dictionary<string, string> valuesToReplace = item.PlaceholdersAndValues;
				valuesToReplace.Add("id", item.Name);
				item.IssueURL = IssueRegex.GenerateLinks(item.IssueURL, valuesToReplace, item.Params);
			}
			this.Issues = issues;
		}

		public bool ShowStageWarnings { get; set; }
		public BuildDTO Build { get; set; }
		public PageableEnumeration<ArtifactDTO> Artifacts { get; set; }
		public IEnumerable<CommentModel> Comments { get; set; }
		public PageableEnumeration<UnitTestDTO> UnitTests { get; set; }
		public IEnumerable<BuildStatusDTO> StatusHistory { get; set; }
		public IEnumerable<IssueDTO> Issues { get; set; }
		public IEnumerable<BuildReportDefinitionDTO> Reports { get; set; }
		public UnitTestsSummary UnitTestSummary { get; set; }
		public Guid? StageId { get; set; }
		/// <summary>
		/// Private setter: the offset info is fixed once the object is constructed.
		/// </summary>
		public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; private set; }
	}
}
