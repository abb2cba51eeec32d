using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// One value a property may take, as a dropdown, radio button or checkbox list shows it.
    /// </summary>
    [Serializable]
    public class PlugInPropertyValueOption
    {
        public PlugInPropertyValueOption(string id, string displayName, string tag = null)
        {
            Id = id;
            DisplayName = displayName;
            Tag = tag;
        }

        public string Id { get; set; }

        /// <summary>
        /// The text shown; a "|" parts it from a decoration shown beside it.
        /// </summary>
        public string DisplayName { get; set; }

        public string Tag { get; set; }
    }

    /// <summary>
    /// Sets a property's value (or another field's) while the watched property's value matches, and another
    /// value while it does not.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ConditionalValueRuleAttribute : Attribute
    {
        public ConditionalValueRuleAttribute(string conditionFieldName, PlugInRuleOperator conditionOperator, string conditionValue)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValue = conditionValue;
        }

        public string ConditionFieldName { get; }

        public PlugInRuleOperator ConditionOperator { get; }

        public string ConditionValue { get; }

        public bool UseTag { get; set; }

        public string FieldIfTrue { get; set; }

        public string FieldIfFalse { get; set; }

        public string ValueIfTrue { get; set; }

        public string ValueIfFalse { get; set; }

        /// <summary>
        /// A client-side function that works out the value instead.
        /// </summary>
        public string ResultJSFunction { get; set; }
    }

    /// <summary>
    /// Gives a property the default value that stands beside the watched property's matching value.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ConditionalDefaultRuleAttribute : Attribute
    {
        public ConditionalDefaultRuleAttribute(string conditionFieldName, PlugInRuleOperator conditionOperator, string[] conditionValues, string[] defaultValues)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValues = conditionValues;
            DefaultValues = defaultValues;
        }

        public string ConditionFieldName { get; }

        public PlugInRuleOperator ConditionOperator { get; }

        public string[] ConditionValues { get; }

        public string[] DefaultValues { get; }

        public bool UseTag { get; set; }
    }
}
