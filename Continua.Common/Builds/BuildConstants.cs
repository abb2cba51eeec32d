using System.Collections.Generic;

namespace Continua.Modules.Builds.Common
{
	public static class BuildConstants
	{
		public static class UserBuildProperty
		{
			/// <summary>
			/// How the dashboard shows a project's configurations (user property "DefaultView").
			/// </summary>
			public enum ConfigurationView
			{
				Tile,
				Detail,
				List,
				Stage
			}
		}
	}

	public static class ArtifactRuleMessage
	{
		/// <summary>
		/// The viewer names that artifact rules and ArtifactDTO.ViewerType use.
		/// </summary>
		public static readonly IDictionary<ArtifactViewerTypes, string> ViewerTypes = new Dictionary<ArtifactViewerTypes, string>
		{
			{ ArtifactViewerTypes.Raw, "raw" },
			{ ArtifactViewerTypes.Nunit, "nunit" },
			{ ArtifactViewerTypes.Image, "image" },
			{ ArtifactViewerTypes.Variables, "variables" }
		};
	}
}
