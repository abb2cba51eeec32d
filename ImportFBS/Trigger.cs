using System;
using System.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS
{
    /// <summary>
    /// Base class for triggers 
    /// </summary>
	abstract class Trigger : TriggerDTO
	{
		/// <summary>
		/// The properties in the &lt;TriggerDef&gt; of the FBS CI file.
		/// </summary>
		protected Dictionary<string, string> fBSProperties;

		/// <summary>
		/// Create a FBS Trigger DTO 
		/// </summary>
		/// <remarks>
		/// The xml is the entire &lt;TriggerDef&gt; node.
		/// </remarks>
		protected Trigger(XPathNavigator xml)
		{
			// Missing Name or Description elements leave the inherited defaults unchanged.
			XPathNavigator node = xml.SelectSingleNode("Name");
			if (node != null)
			{
				this.Name = node.Value;
			}

			node = xml.SelectSingleNode("Description");
			if (node != null)
			{
				this.Description = node.Value;
			}

			node = xml.SelectSingleNode("Active");
			// Only the exact text "true" enables the trigger. A missing element or "True" leaves
			// it disabled.
			this.Enabled = node != null ? node.Value == "true" : false;

			this.OverriddenVariables = this.GetTriggerVariablesFromXml(xml);
		}

		/// <summary>
		/// Convert this object to a Continua TriggerDTO
		/// </summary>
		/// <returns>The Continua TriggerDTO.</returns>
		public TriggerDTO ConvertToTriggerDTO()
		{
			var triggerDTO = new TriggerDTO
			{
				Name = this.Name,
				Description = this.Description,
				Enabled = this.Enabled,
				OverriddenVariables = this.OverriddenVariables,
				PlugIn = this.PlugIn,
				Priority = this.Priority
			};

			// An empty variable set is sent as null rather than as an empty dictionary.
			if (triggerDTO.OverriddenVariables != null && triggerDTO.OverriddenVariables.Count == 0)
			{
				triggerDTO.OverriddenVariables = null;
			}

			return triggerDTO;
		}

		/// <summary>
		/// Get the trigger properties from the trigger definition
		/// </summary>
		/// <param name="xml">The TriggerDef xml.</param>
		protected Dictionary<string, string> GetTriggerPropertiesFromXml(XPathNavigator xml)
		{
			XPathNodeIterator properties = GetPropertiesXml(xml);
			Dictionary<string, string> propertiesDict = new Dictionary<string, string>();

			while (properties.MoveNext())
			{
				var keyNav = properties.Current.SelectSingleNode("PropertyName");
				var valueNav = properties.Current.SelectSingleNode("Value");

				if (keyNav != null)
				{
					// Dictionary.Add throws on a repeated property name, so a definition with
					// duplicate properties fails to convert.
					propertiesDict.Add(keyNav.Value, valueNav == null ? null : valueNav.Value);
				}
			}

			return propertiesDict;
		}

		/// <summary>
		/// Get the properties from the xml of the trigger definition.
		/// </summary>
		private static XPathNodeIterator GetPropertiesXml(XPathNavigator xml)
		{
			// The node is re-parsed as its own document so that the absolute path is rooted at
			// this TriggerDef.
			return Continua.Import.Common.GetXmlIterator(new XPathDocument(new System.IO.StringReader(xml.OuterXml)), "/TriggerDef/Properties/Property");
		}

		/// <summary>
		/// Get the overridden trigger variables from the trigger definition
		/// </summary>
		/// <param name="xml">The TriggerDef xml.</param>
		private Dictionary<string, string> GetTriggerVariablesFromXml(XPathNavigator xml)
		{
			XPathNodeIterator variables = GetVariablesXml(xml);
			Dictionary<string, string> variablesDict = new Dictionary<string, string>();

			while (variables.MoveNext())
			{
				var keyNav = variables.Current.SelectSingleNode("Name");
				var valueNav = variables.Current.SelectSingleNode("Value");

				if (keyNav != null)
				{
					// Only active variables reach this loop. A repeated name throws here.
					variablesDict.Add(keyNav.Value, valueNav == null ? null : valueNav.Value);
				}
			}

			return variablesDict;
		}

		/// <summary>
		/// Get the overridden trigger variables from the FBS trigger definition
		/// </summary>
		private static XPathNodeIterator GetVariablesXml(XPathNavigator xml)
		{
			if (xml != null)
			{
				return Continua.Import.Common.GetXmlIterator(new XPathDocument(new System.IO.StringReader(xml.OuterXml)), "/TriggerDef/TriggerVariables/VariableDef[IsActive='true']");
			}

			// A null navigator gives a null iterator, which the caller then dereferences.
			return null;
		}

		/// <summary>
		/// Get the property for the given key from the fBS properties list. 
		/// </summary>
		/// <param name="key">The key to check.</param>
		/// <param name="pluginPropertyName">The name to call the property in the returned plugin property.</param>
		protected PlugInPropertyDTO GetfBSProperty(string key, string pluginPropertyName)
		{
			if (this.fBSProperties != null && this.fBSProperties.ContainsKey(key))
			{
				return new PlugInPropertyDTO(pluginPropertyName, this.fBSProperties[key]);
			}

			// Null when the key is absent, so callers must skip null entries before adding them to
			// a property list.
			return null;
		}
	}
}
