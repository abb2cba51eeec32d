// Part of the server stand-in (stubs/ServerCore): the expansion of the expressions handlers' settings may hold,
// $Object.Property$ for the build, its project and configuration, and %Name% for the build's variables.
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.ServerCore.EventHandlers
{
	internal static class ExpressionExpander
	{
		private const string Mask = "********";

		private static readonly Regex Expression = new Regex(@"\$(?<object>\w+)\.(?<property>\w+)\$|%(?<variable>\w[\w.-]*)%", RegexOptions.Compiled);

		/// <summary>
		/// The text with each expression replaced by its value (passed through escape, when given); the masked value
		/// has the values of secure variables hidden. An unknown expression throws when throwOnError is set, and is
		/// otherwise left as it is.
		/// </summary>
		public static MaskedString Expand(Build build, string text, string propertyName, bool throwOnError, Func<string, string> escape)
		{
			if (text == null)
				return new MaskedString();

			var masked = Expression.Replace(text, match => Value(build, match, propertyName, throwOnError, escape, true));
			var value = Expression.Replace(text, match => Value(build, match, propertyName, throwOnError, escape, false));
			return new MaskedString { Value = value, MaskedValue = masked };
		}

		private static string Value(Build build, Match match, string propertyName, bool throwOnError, Func<string, string> escape, bool masked)
		{
			string value;
			if (match.Groups["variable"].Success)
			{
				if (!build.Variables.TryGetValue(match.Groups["variable"].Value, out var variable))
					return Unknown(match.Value, propertyName, throwOnError);
				if (masked && variable.IsSecure)
					return Mask;
				value = variable.Value ?? string.Empty;
			}
			else
			{
				object target;
				switch (match.Groups["object"].Value)
				{
					case "Build":
						target = build;
						break;
					case "Project":
						target = build.Configuration.Project;
						break;
					case "Configuration":
						target = build.Configuration;
						break;
					default:
						return Unknown(match.Value, propertyName, throwOnError);
				}
				var property = target.GetType().GetProperty(match.Groups["property"].Value, BindingFlags.Public | BindingFlags.Instance);
				if (property == null || !(property.PropertyType.IsPrimitive || property.PropertyType == typeof(string) || property.PropertyType == typeof(Guid)))
					return Unknown(match.Value, propertyName, throwOnError);
				value = Convert.ToString(property.GetValue(target)) ?? string.Empty;
			}
			return escape == null ? value : escape(value);
		}

		private static string Unknown(string expression, string propertyName, bool throwOnError)
		{
			if (throwOnError)
				throw new ValidationException("The expression '" + expression + "'" + (propertyName == null ? string.Empty : " in " + propertyName) + " does not name a build variable or a build, project or configuration property.");
			return expression;
		}
	}
}
