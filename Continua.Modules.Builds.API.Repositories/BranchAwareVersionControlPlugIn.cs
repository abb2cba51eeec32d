/*
 * Decides which branches a branch-aware repository plug-in watches, driven by BranchMonitorType
 * and the branch settings below. FilterChangesetsByBranchMonitorType and
 * IsMatchingBranchByBranchMonitorType apply one shared rule. AllBranches or IgnoreBranches accepts
 * everything. ByPattern accepts DefaultBranch plus anything the unanchored BranchPattern regex
 * matches. SingleBranch uses Branch both as the default and as an anchored pattern.
 * ManualBranchFilter is a separate regex that only hides branches from manual selection, and
 * Validate checks that it compiles before base validation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Info;

namespace Continua.Modules.Builds.API.Repositories
{
    [Serializable]
    public abstract class BranchAwareVersionControlPlugIn : VersionControlPlugIn
    {
        /// <summary>
        /// Starts each new instance in AllBranches mode, so both matching methods accept every
        /// branch until another mode is set.
        /// </summary>
        public BranchAwareVersionControlPlugIn()
        {
            BranchMonitorType = BranchMonitorType.AllBranches;
        }

        [PlugInProperty("Branches",
            "Branches to Monitor",
            Default = "AllBranches",
            Group = "Branches",
            Type = PlugInPropertyType.DropdownList,
            RequiresReset = true,
            Protected = "Changing this setting will cause a repository cache reset.",
            Order = 800,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual BranchMonitorType BranchMonitorType { get; set; }

        /// <summary>
        /// Used as an unanchored regex, so IsMatch finds it anywhere in the path: the default
        /// "feature-.*" also matches "old-feature-x".
        /// </summary>
        [PlugInProperty("Branches",
            "Branch Pattern",
            Description = "Regex describing the branches to monitor.",
            Default = "feature-.*",
            Group = "Branches",
            Order = 801,
            RequiresReset = true,
            Validation = PluginValidationType.NonEmptyOrRequired,
            IsRequired = true,
            Protected = "Changing this setting will cause a repository cache reset.")]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.Equal, "ByPattern")]
        public virtual string BranchPattern { get; set; }

        /// <summary>
        /// In SingleBranch mode this name serves as the default branch and is also wrapped as
        /// "^name$", so only the whole path matches.
        /// </summary>
        [PlugInProperty("Branches",
            "Branch Name",
            Description = "The name of the branch to monitor.",
            Order = 802,
            Group = "Branches",
            RequiresReset = true,
            IsRequired = true,
            Protected = "Changing this setting will cause a repository cache reset.")]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.Equal, "SingleBranch")]
        public virtual string Branch { get; set; }

        [PlugInProperty("Branches",
            "Default Branch",
            Description = "Branch to use when not performing a feature branch build.",
            Order = 803,
            Group = "Branches",
            IsRequired = true)]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public virtual string DefaultBranch { get; set; }

        /// <summary>
        /// Affects only the regex matching of BranchPattern, Branch and ManualBranchFilter; the
        /// default-branch equality checks always ignore case.
        /// </summary>
        [PlugInProperty("Branches",
            "Use case-sensitive branch matching",
            Default = "False",
            Type = PlugInPropertyType.Boolean,
            RequiresReset = true,
            Group = "Branches",
            Order = 811)]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.NotEqual, "AllBranches")]
        public virtual bool CaseSensitiveBranchMatching { get; set; }

        [PlugInProperty("Branches",
            "Maximum Active Branch Age (days)",
            Description = "Branches with commits or builds older than the specified number of days will be hidden from the Queue Options and Trigger dialogs. Enter 0 to ignore branch age.",
            Default = "0",
            Order = 812,
            Group = "Branch Options",
            IsRequired = true,
            UseSmallInputBox = true)]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public virtual int MaximumBranchAgeInDays { get; set; }

        [PlugInProperty("Branches",
            "Manual Branch Selection Filter",
            Description = "Branches matching the specified regular expression will be hidden from the Queue Options dialog. Leave blank to show all branches.",
            Order = 813,
            Group = "Branch Options",
            IsRequired = false)]
        [VisibilityRule("BranchMonitorType", PlugInRuleOperator.In, "ByPattern,AllBranches")]
        public virtual string ManualBranchFilter { get; set; }

        public virtual bool HideInactiveBranches { get; set; }

        public override bool UseBranch => true;

        public virtual string DefaultBranchDisplayName => DefaultBranch;

        /// <summary>
        /// Uses Branch in SingleBranch mode, otherwise DefaultBranch, which both ByPattern and
        /// AllBranches require.
        /// </summary>
        protected string WorkingDirectoryBranch => BranchMonitorType == BranchMonitorType.SingleBranch ? Branch : DefaultBranch;

        /// <summary>
        /// When a subclass returns true, both matching methods accept every changeset and branch
        /// path whatever the mode.
        /// </summary>
        public virtual bool IgnoreBranches => false;

        public virtual bool ChangsetIsCreatedOnBranchDeletion => true;

        public virtual string FullBranchPattern => BranchPattern;

        public virtual Dictionary<string, OpenBranchInfo> GetOpenBranchesIfChanged(IRepositoryExecutionContext context,
            string cacheFolder)
        {
            return null;
        }

        /// <summary>
        /// Returns the input untouched (null included) when it is empty, when branches are ignored,
        /// or in AllBranches mode. Otherwise it compiles one regex and keeps, in input order, each
        /// changeset that CheckForBranchMatch accepts.
        /// </summary>
        protected virtual IEnumerable<IChangeset> FilterChangesetsByBranchMonitorType(IEnumerable<IChangeset> changesets)
        {
            if (changesets.IsNullOrEmpty() || IgnoreBranches)
            {
                return changesets;
            }

            var result = new List<IChangeset>();

            string regexPattern = string.Empty;
            string defaultBranch = string.Empty;

            // Picks the default branch and pattern; the same selection is repeated in
            // IsMatchingBranchByBranchMonitorType, so the two switches must change together.
            switch (BranchMonitorType)
            {
                case BranchMonitorType.AllBranches:
                    return changesets;
                case BranchMonitorType.ByPattern:
                    defaultBranch = DefaultBranch;
                    regexPattern = BranchPattern;
                    break;
                case BranchMonitorType.SingleBranch:
                    defaultBranch = Branch;
                    regexPattern = "^" + Branch + "$";
                    break;
            }

            // Built once per call and reused for every changeset; an invalid BranchPattern throws
            // ArgumentException here.
            var branchPatternRegex = new Regex(regexPattern, CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);

            foreach (var changeset in changesets)
            {
                if (CheckForBranchMatch(branchPatternRegex, changeset, defaultBranch))
                {
                    result.Add(changeset);
                }
            }

            return result;
        }

        /// <summary>
        /// Single-path form of the filter; a blank path is rejected before IgnoreBranches is
        /// checked, so a blank path always gives false.
        /// </summary>
        public virtual bool IsMatchingBranchByBranchMonitorType(string branchPath)
        {
            if (string.IsNullOrWhiteSpace(branchPath))
            {
                return false;
            }

            if (IgnoreBranches)
            {
                return true;
            }

            string regexPattern = string.Empty;
            string defaultBranch = string.Empty;

            switch (BranchMonitorType)
            {
                case BranchMonitorType.AllBranches:
                    return true;
                case BranchMonitorType.ByPattern:
                    defaultBranch = DefaultBranch;
                    regexPattern = BranchPattern;
                    break;
                case BranchMonitorType.SingleBranch:
                    defaultBranch = Branch;
                    regexPattern = "^" + Branch + "$";
                    break;
            }

            var branchPatternRegex = new Regex(regexPattern, CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);

            // The default-branch test ignores case even when CaseSensitiveBranchMatching is on.
            // With Branch "main", the path "Main" matches through the equality although "^main$"
            // would not.
            return string.Equals(defaultBranch, branchPath, StringComparison.OrdinalIgnoreCase) || branchPatternRegex.IsMatch(branchPath);
        }

        /// <summary>
        /// True means the branch is hidden from manual selection. With no filter, nothing is
        /// hidden; once a filter is set, a blank path is always hidden. Both sides are trimmed, so
        /// " ^release/ " becomes "^release/" and matches "release/1.0".
        /// </summary>
        public virtual bool MatchesManualBranchExclusionFilter(string branchPath)
        {
            if (string.IsNullOrWhiteSpace(ManualBranchFilter))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(branchPath))
            {
                return true;
            }

            return Regex.IsMatch(branchPath.Trim(), ManualBranchFilter.Trim(), CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A changeset with no branch or an empty branch path never matches. Otherwise it matches
        /// if it equals the default branch or matches the regex.
        /// </summary>
        protected virtual bool CheckForBranchMatch(Regex branchPatternRegex, IChangeset changeset, string defaultBranch)
        {
            string branchName = changeset.Branch?.Path;

            return !string.IsNullOrEmpty(branchName) &&
                   (string.Equals(defaultBranch, branchName, StringComparison.OrdinalIgnoreCase) ||
                    branchPatternRegex.IsMatch(branchName));
        }

        public virtual string GetWorkspaceIncludes(string branch, string includePattern)
        {
            return includePattern;
        }

        public virtual IEnumerable<string> GetWorkspaceExcludes(string branch, IEnumerable<string> excludePatterns)
        {
            return null;
        }

        /// <summary>
        /// Compiles ManualBranchFilter by matching it against an empty string, turning a parse
        /// ArgumentException into a ValidationException that carries the parser's message; base
        /// validation runs only after that.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            if (!string.IsNullOrWhiteSpace(ManualBranchFilter))
            {
                try
                {
                    Regex.IsMatch(string.Empty, ManualBranchFilter);
                }
                catch (ArgumentException ex)
                {
                    throw new ValidationException("Manual Branch Selection Filter is not a valid regular expression: " + ex.Message);
                }
            }

            return base.Validate(context);
        }
    }
}
