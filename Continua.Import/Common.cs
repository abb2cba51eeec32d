using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Import
{
	public static class Common
	{
		static readonly Regex NotAlphanumericOrDash = new Regex("[^A-Za-z0-9-]");

		public static XPathNodeIterator GetXmlIterator(XPathDocument doc, string xpath)
		{
			return doc.CreateNavigator().Select(xpath);
		}

		/// <summary>
		/// Drops every character that is not a letter, a digit or a dash: "My Repo (old)" gives
		/// "MyRepoold".
		/// </summary>
		public static string EnsureValidAlphanumericPlusDash(string value)
		{
			return value == null ? null : NotAlphanumericOrDash.Replace(value, "");
		}

		/// <summary>
		/// Adds a saved trigger to the configuration's list; a null trigger is left out.
		/// </summary>
		public static ConfigurationDTO AddTriggerToConfiguration(TriggerDTO trigger, ConfigurationDTO config)
		{
			if (trigger != null && config != null)
			{
				// A list that came from the server may be an array, so a new list is made.
				var triggers = config.Triggers == null ? new List<TriggerDTO>() : config.Triggers.ToList();
				triggers.Add(trigger);
				config.Triggers = triggers;
			}

			return config;
		}

		/// <summary>
		/// How often each value occurs: { "a", "b", "a" } gives a = 2 and b = 1.
		/// </summary>
		public static Dictionary<string, int> GetCount(List<string> values)
		{
			return values.GroupBy(x => x ?? "").ToDictionary(x => x.Key, x => x.Count());
		}
	}
}
