using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Continua.Plugins.DTO;
using Newtonsoft.Json;

namespace Continua.Import
{
	/// <summary>
	/// Writes a chain of actions as the Actions text of a stage: a JSON array with one plug-in per
	/// action, in the order of the chain. The plug-in's name is the action's class name and each of
	/// the action's properties is one plug-in property: "Name" first, then the others as text (true
	/// and false for yes/no values, enum names, list entries one a line). Unset properties are left
	/// out.
	/// </summary>
	public static class ActionSerializer
	{
		public static string Serialize(Stepping.Common.Action action)
		{
			var plugIns = new List<PlugInDTO>();

			for (var current = action; current != null; current = current.Next)
			{
				var properties = new List<PlugInPropertyDTO>();
				properties.Add(new PlugInPropertyDTO("Name", current.Name));

				foreach (var property in current.GetType().GetProperties().Where(x => x.DeclaringType != typeof(Stepping.Common.Action)))
				{
					var value = ToText(property.GetValue(current, null));
					if (value != null)
					{
						properties.Add(new PlugInPropertyDTO(property.Name, value));
					}
				}

				plugIns.Add(new PlugInDTO(current.GetType().Name, properties));
			}

			return JsonConvert.SerializeObject(plugIns);
		}

		static string ToText(object value)
		{
			if (value == null)
			{
				return null;
			}

			if (value is bool)
			{
				return (bool)value ? "true" : "false";
			}

			var list = value as string[];
			if (list != null)
			{
				return string.Join("\n", list);
			}

			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
