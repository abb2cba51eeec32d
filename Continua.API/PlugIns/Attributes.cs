using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Marks a class as a plug-in of a category (such as "Publisher") under a name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PlugInAttribute : Attribute
    {
        public PlugInAttribute(string category, string name)
        {
            Category = category;
            Name = name;
        }

        public string Category { get; }

        public string Name { get; }

        public string HelpUrl { get; set; }

        /// <summary>
        /// The key of the help url in the HelpUrlResource resources.
        /// </summary>
        public string HelpUrlKey { get; set; }

        public string HelpUrlResource { get; set; }

        public bool Deprecated { get; set; }

        public string DeprecatedDescription { get; set; }

        public int Order { get; set; }
    }

    /// <summary>
    /// Describes a plug-in property for the forms that edit it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PlugInPropertyAttribute : Attribute
    {
        public PlugInPropertyAttribute(string propertyGroupHeaderText, string text = null, string group = null)
        {
            PropertyGroupHeaderText = propertyGroupHeaderText;
            Text = text;
            Group = group;
        }

        public string PropertyGroupHeaderText { get; }

        /// <summary>
        /// The label of the property.
        /// </summary>
        public string Text { get; }

        public string Group { get; set; }

        public PlugInPropertyType Type { get; set; }

        public int Order { get; set; }

        public string Default { get; set; }

        public string Description { get; set; }

        public bool IsRequired { get; set; }

        public PluginValidationType Validation { get; set; }

        public string CustomValidationRegex { get; set; }

        public string CustomValidationMessage { get; set; }

        public int MaxLength { get; set; }

        public int Size { get; set; }

        public bool Expandable { get; set; }

        public bool Patternable { get; set; }

        public string PlaceHolderText { get; set; }

        public string HoverInformation { get; set; }

        public bool UseSmallInputBox { get; set; }

        public bool WiderLabel { get; set; }

        public bool FullWidth { get; set; }

        public string TimeSpanUnits { get; set; }

        /// <summary>
        /// The type that lists the values this property can take.
        /// </summary>
        public Type ValueOptionsGetterType { get; set; }

        public string ValueOptionsGetterTagFilter { get; set; }

        public string ValueOptionsGetterExcludeDisplayNames { get; set; }

        public string ValueOptionsGetterBlankSelectionText { get; set; }

        public bool UseTextBoxForSingleValueOption { get; set; }

        public string NameForSingleValueOptionTextBox { get; set; }

        public string DescriptionForSingleValueOptionTextBox { get; set; }

        public PlugInPropertyRuleEvaluationType VisibilityRuleEvaluationType { get; set; }

        public bool HasAssociatedUserNameField { get; set; }

        public bool IsUserNameField { get; set; }

        /// <summary>
        /// The warning shown before a protected property is changed; null when it is not protected.
        /// </summary>
        public string Protected { get; set; }

        /// <summary>
        /// Whether a change of this property requires the repository cache to be reset.
        /// </summary>
        public bool RequiresReset { get; set; }

        /// <summary>
        /// Whether this property identifies the repository.
        /// </summary>
        public bool IsIdentifying { get; set; }

        /// <summary>
        /// Whether this property is the url that identifies the repository.
        /// </summary>
        public bool IsIdentifyingUrl { get; set; }

        public string PermissionsRequired { get; set; }
    }

    /// <summary>
    /// Shows a property only while the watched property's value matches.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class VisibilityRuleAttribute : Attribute
    {
        public VisibilityRuleAttribute(string name, PlugInRuleOperator @operator, string value)
        {
            Name = name;
            Operator = @operator;
            Value = value;
        }

        public string Name { get; }

        public PlugInRuleOperator Operator { get; }

        public string Value { get; }

        /// <summary>
        /// Whether the value is compared with the tag of the selected value option rather than its id.
        /// </summary>
        public bool UseTag { get; set; }
    }

    /// <summary>
    /// Disables a property while the watched property's value matches.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class DisabledRuleAttribute : Attribute
    {
        public DisabledRuleAttribute(string name, PlugInRuleOperator @operator, string value)
        {
            Name = name;
            Operator = @operator;
            Value = value;
        }

        public string Name { get; }

        public PlugInRuleOperator Operator { get; }

        public string Value { get; }

        public bool UseTag { get; set; }

        /// <summary>
        /// The value the property takes while it is disabled.
        /// </summary>
        public string SetDisabledValue { get; set; }
    }

    /// <summary>
    /// The place of a property group in a plug-in's form.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PlugInGroupOrderAttribute : Attribute
    {
        public PlugInGroupOrderAttribute(string groupName, int groupOrder)
        {
            GroupName = groupName;
            GroupOrder = groupOrder;
        }

        public string GroupName { get; }

        public int GroupOrder { get; }
    }

    /// <summary>
    /// The text shown at the head of a property category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PlugInCategoryDescriptionAttribute : Attribute
    {
        public PlugInCategoryDescriptionAttribute(string categoryName, string categoryDescription)
        {
            CategoryName = categoryName;
            CategoryDescription = categoryDescription;
        }

        public string CategoryName { get; }

        public string CategoryDescription { get; }
    }

    /// <summary>
    /// Value options getter that lists the names of the property's enum type.
    /// </summary>
    public class EnumPlugInPropertyValueOptionsGetter
    {
    }
}
