using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.API.PlugIns
{
    public partial class PlugInPropertyDescription
    {
        /// <summary>
        /// A property whose choices (if any) are given as labels and the values they stand for, in the same order.
        /// </summary>
        public PlugInPropertyDescription(string propertyName, string name, string description, string defaultValue,
            PlugInPropertyType type, PluginValidationType validation, string[] optionLabels, string[] optionValues)
        {
            PropertyName = propertyName;
            Name = name;
            Description = description;
            Default = defaultValue;
            Type = type;
            Validation = validation;
            IsRequired = validation == PluginValidationType.Required;
            if (optionValues != null)
                ValueOptions = optionValues.Select((value, i) => new PlugInPropertyValueOption(value, optionLabels != null && i < optionLabels.Length ? optionLabels[i] : value)).ToList();
        }
    }
}
