/*
 * Turns a build cleanup policy rule into display values. The constructor copies the expiry and
 * build-count limits and maps each cleanup flag to included or excluded text. It then composes an
 * English sentence saying what the rule removes, and works out whether the rule is inherited,
 * whether it overrides another rule, and which scope it belongs to. The optional configuration and
 * project ids describe where the rule is being viewed and feed only the inheritance check.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	public class CleanupPolicyRuleModel
	{
		/// <summary>
		/// These two strings are the only values any of the Inclusion properties takes, chosen per
		/// flag.
		/// </summary>
		private const string includedText = "included (cleaned up by this rule)";
		private const string excludedText = "excluded (not cleaned up by this rule)";

		public CleanupPolicyRuleModel(BuildCleanupPolicyRuleDTO policyRule, Guid? configurationId = null, Guid? projectId = null)
		{
			this.Id = policyRule.Id;
			this.Enabled = policyRule.Enabled;
			this.ExpiryCount = policyRule.ExpiryCount;
			this.ExpiryTypeName = Enum.GetName(typeof(BuildExpiryType), policyRule.ExpiryType);
			this.MinimumBuilds = policyRule.MinimumBuilds;
			this.MaximumBuilds = policyRule.MaximumBuilds;

			this.BuildInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Builds) ? includedText : excludedText;
			this.UnitTestInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Unittests) ? includedText : excludedText;
			this.StatsInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Stats) ? includedText : excludedText;
			this.ArtifactsInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Artifacts) ? includedText : excludedText;
			this.ReportsInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Reports) ? includedText : excludedText;
			this.LogInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.Logs) ? includedText : excludedText;
			this.OtherFilesInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.OtherFiles) ? includedText : excludedText;
			this.AgentWorkspaceInclusion = policyRule.CleanupOptions.HasFlag(CleanupFlags.AgentBuildDirectories) ? includedText : excludedText;
			
			// This must come after ExpiryCount, ExpiryTypeName, MinimumBuilds and MaximumBuilds
			// are assigned, because BuildDescription reads those properties into its sentence.
			Description = BuildDescription(policyRule.CleanupOptions);

			// Example: viewed with a projectId while the rule's ProjectId is empty, the rule comes
			// from a wider scope, so Inherited is true.
			Inherited = (!configurationId.IsNullOrEmpty() && policyRule.ConfigurationId.IsNullOrEmpty()) || (!projectId.IsNullOrEmpty() && policyRule.ProjectId.IsNullOrEmpty());
			// Only a rule that is not inherited can count as overriding another rule.
			Overrides = !Inherited && !policyRule.OverridesPolicyRuleId.IsNullOrEmpty();
			// A configuration id takes precedence over a project id, and a rule with neither is
			// Global.
			Scope = policyRule.ConfigurationId.HasValue ? "Configuration" : (policyRule.ProjectId.HasValue ? "Project" : "Global");
			this.OverridesProjectPolicyRule = policyRule.OverridesProjectPolicyRule;
		}

		/// <summary>
		/// Stats takes precedence over Builds, and each replaces the detailed list. Only when
		/// neither flag is set are the individual items listed.
		/// </summary>
		private string BuildDescription(CleanupFlags cleanupOptions)
		{
			List<string> description = new List<string>();
			if (cleanupOptions.HasFlag(CleanupFlags.Stats))
				description.Add("database entries, statistics and all workspace files");
			else if (cleanupOptions.HasFlag(CleanupFlags.Builds))
				description.Add("database entries (excluding statistics) and all workspace files");
			else
			{
				if (cleanupOptions.HasFlag(CleanupFlags.Unittests))
					description.Add("unit tests");

				// HasFlag with a combined mask is true only when all five flags are set, and then
				// the single phrase replaces the separate items.
				if (cleanupOptions.HasFlag(CleanupFlags.AgentBuildDirectories | CleanupFlags.Artifacts | CleanupFlags.Reports | CleanupFlags.Logs | CleanupFlags.OtherFiles))
					description.Add("all workspace files");
				else
				{
					if (cleanupOptions.HasFlag(CleanupFlags.Logs))
						description.Add("build logs");
					if (cleanupOptions.HasFlag(CleanupFlags.Artifacts))
						description.Add("artifacts");
					if (cleanupOptions.HasFlag(CleanupFlags.Reports))
						description.Add("reports");
					if (cleanupOptions.HasFlag(CleanupFlags.AgentBuildDirectories))
						description.Add("agent workspace");
					if (cleanupOptions.HasFlag(CleanupFlags.OtherFiles))
					{
						string otherWSFiles = "other server workspace files";
						// Example: with Logs and Reports set but Artifacts missing, this builds
						// "other server workspace files (not artifacts)". With none of the three
						// set, it builds "(not artifacts or reports or build logs)".
						if (!cleanupOptions.HasFlag(CleanupFlags.Logs) || !cleanupOptions.HasFlag(CleanupFlags.Artifacts))
						{
							otherWSFiles += " (not";
							if (!cleanupOptions.HasFlag(CleanupFlags.Artifacts))
							{
								otherWSFiles += " artifacts";
								if (!cleanupOptions.HasFlag(CleanupFlags.Logs) || !cleanupOptions.HasFlag(CleanupFlags.Reports))
									otherWSFiles += " or";
							}
							if (!cleanupOptions.HasFlag(CleanupFlags.Reports))
							{
								otherWSFiles += " reports";
								if (!cleanupOptions.HasFlag(CleanupFlags.Logs))
									otherWSFiles += " or";
							}
							if (!cleanupOptions.HasFlag(CleanupFlags.Logs))
								otherWSFiles += " build logs";
							otherWSFiles += ")";
						}
						description.Add(otherWSFiles);
					}
				}
			}

			var cleanedItems = description.ToCommaDelimitedEnglishSentance(false);

			// Example: ExpiryCount 30, MinimumBuilds 5 and MaximumBuilds 100 give "older than 30
			// …, skipping a minimum of 5 latest builds, and over a maximum of 100 latest builds",
			// with the expiry type name lower-cased.
			return $"Remove {cleanedItems} for builds older than {ExpiryCount} {ExpiryTypeName.ToLower()}, skipping a minimum of {MinimumBuilds} latest builds, and over a maximum of {MaximumBuilds} latest builds.";
		}

		public Guid Id { get; }

		public bool Enabled { get; set; }
		public string ExpiryTypeName { get; }
		public int ExpiryCount { get; }
		public int MinimumBuilds { get; }
		public int MaximumBuilds { get; }
		public string BuildInclusion { get; }
		public string UnitTestInclusion { get; }
		public string StatsInclusion { get; }
		public string ArtifactsInclusion { get; }
		public string ReportsInclusion { get; set; }
		public string LogInclusion { get; }
		public string AgentWorkspaceInclusion { get; }
		public string OtherFilesInclusion { get; }

		public bool Inherited { get; }
		public bool Overrides { get; }

		public string DeleteRuleUrl { get; set; }
		public string EditRuleUrl { get; set; }
		public string InheritedScopeUrl { get; set; }
		public string OverriddenScopeUrl { get; set; }
		public string RemoveRuleOverrideUrl { get; set; }

		public string Description { get; }
		public string Scope { get; }

		/// <summary>
		/// Not set by the constructor.
		/// </summary>
		public Guid? OldId { get; set; }
		public bool OverridesProjectPolicyRule { get; set; }
	}
}
