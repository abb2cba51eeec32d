using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common
{
	/// <summary>
	/// Finds issue ids in changeset comments with an issue connector's regular expression and
	/// turns them into links. The expression names the id group "id"; its other named groups
	/// are passed on as parameters ("name=value&amp;...") that fill the {name} placeholders
	/// of the issue server URL, as do the repository placeholders such as {repo.url}.
	/// </summary>
	public static class IssueRegex
	{
		private const string IdGroup = "id";

		/// <summary>
		/// The issue ids that the expression finds in the text, each with the parameters its match captured.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, string>> ParseIssueIds(string text, string regex)
		{
			var issues = new List<KeyValuePair<string, string>>();
			var expression = new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
			var groups = GetGroups(regex).ToList();

			foreach (Match match in expression.Matches(text))
			{
				var idGroup = match.Groups[IdGroup];
				var id = idGroup.Success ? idGroup.Value : match.Value;
				var parameters = string.Join("&", groups.Where(g => match.Groups[g].Success)
					.Select(g => g + "=" + WebUtility.UrlEncode(match.Groups[g].Value)));

				if (!issues.Any(x => x.Key == id && x.Value == parameters))
				{
					issues.Add(new KeyValuePair<string, string>(id, parameters));
				}
			}

			return issues;
		}

		/// <summary>
		/// The named groups of the expression other than the id group.
		/// </summary>
		public static IEnumerable<string> GetGroups(string regex)
		{
			var expression = new Regex(regex);
			int number;
			return expression.GetGroupNames().Where(n => !int.TryParse(n, out number) && !n.Equals(IdGroup, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The issue server URL with its {name} placeholders replaced by the values and by the
		/// parameters of the match.
		/// </summary>
		public static string GenerateLinks(string serverUrl, Dictionary<string, string> values, string parameters)
		{
			var allValues = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
			if (!string.IsNullOrEmpty(parameters))
			{
				foreach (var pair in parameters.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
				{
					var parts = pair.Split(new[] { '=' }, 2);
					allValues[parts[0]] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
				}
			}

			return Regex.Replace(serverUrl, @"\{([^{}]+)\}", m =>
			{
				string value;
				return allValues.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value;
			});
		}

		/// <summary>
		/// The changeset's comment, HTML-encoded, with each of its issues turned into a link.
		/// </summary>
		public static string ReplaceIssueLinksInChangesetCommentHtml(ChangesetDTO changeset)
		{
			var comment = WebUtility.HtmlEncode(changeset.Comment ?? string.Empty);
			if (changeset.Issues == null)
			{
				return comment;
			}

			foreach (var issue in changeset.Issues.Where(i => !string.IsNullOrEmpty(i.Name)).OrderByDescending(i => i.Name.Length))
			{
				var values = new Dictionary<string, string>(issue.PlaceholdersAndValues ?? new Dictionary<string, string>());
				values[IdGroup] = issue.Name;
				var url = GenerateLinks(issue.IssueURL, values, issue.Params);
				var name = WebUtility.HtmlEncode(issue.Name);
				comment = Regex.Replace(comment, @"(?<![\w>])" + Regex.Escape(name) + @"(?![\w<])",
					string.Format("<a href=\"{0}\" target=\"_blank\">{1}</a>", WebUtility.HtmlEncode(url), name));
			}

			return comment;
		}
	}

	public static class PermissionConstants
	{
		public const string AdministrationManageCIServer = "Administration.ManageCIServer";
		public const string BuildsCheckRepositories = "Builds.CheckRepositories";
		public const string ConfigurationsAdministrator = "Configurations.Administrator";
		public const string ConfigurationsCreate = "Configurations.Create";
		public const string ConfigurationsEdit = "Configurations.Edit";
		public const string ProjectsEdit = "Projects.Edit";
	}
}
