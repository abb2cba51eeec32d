/*
 * Builds the form description of a plug-in by reflection and reads its property values back.
 * GetPlugInDescriptionFromInstance takes the plug-in name, category, help url and deprecation from
 * the class attributes, and adds group orders and category descriptions. It then turns each public
 * instance property that carries PlugInPropertyAttribute into a PlugInPropertyDescription with its
 * visibility and disabled rules, and with choices drawn from an enum or Enumeration property type
 * when the attribute names a value options getter type. GetInstancePropertyValue later uses a
 * description's PropertyName to fetch that property's current value from an instance. The
 * remaining classes are serializable holders of the description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.Shared.Utils;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Reads the description of plug-ins of type T from their attributes and reads their property values.
    /// </summary>
    public class PlugInManager<T> where T : class
    {
        /// <summary>
        /// Describes the plug-in instance from its [PlugIn], [PlugInGroupOrder], [PlugInCategoryDescription] and
        /// [PlugInProperty] attributes.
        /// </summary>
        public PlugInDescription GetPlugInDescriptionFromInstance(T instance)
        {
            // The runtime type is used, not T, so the attributes and properties of the concrete
            // plug-in class are read; a null instance throws here.
            var type = instance.GetType();
            // PlugInAttribute is declared with Inherited = false, so a subclass without its own
            // [PlugIn] gets null here even when its base class has one, and falls back to its type
            // name below.
            var plugInAttribute = type.GetCustomAttribute<PlugInAttribute>(true);
            // With no [PlugIn], Name is the class name, Category, HelpUrl and
            // DeprecatedDescription are null, and Deprecated is false.
            var description = new PlugInDescription
            {
                Name = plugInAttribute?.Name ?? type.Name,
                Category = plugInAttribute?.Category,
                HelpUrl = plugInAttribute?.HelpUrl,
                Deprecated = plugInAttribute?.Deprecated ?? false,
                DeprecatedDescription = plugInAttribute?.DeprecatedDescription
            };

            // Both attributes allow multiple use, so each occurrence on the class is added to the
            // lists that the PlugInDescription initializers created.
            description.GroupOrder.AddRange(type.GetCustomAttributes<PlugInGroupOrderAttribute>(true)
                .Select(a => new PlugInGroupOrder(a.GroupName, a.GroupOrder)));
            description.CategoryDescriptions.AddRange(type.GetCustomAttributes<PlugInCategoryDescriptionAttribute>(true)
                .Select(a => new PlugInCategoryDescription { CategoryName = a.CategoryName, CategoryDescription = a.CategoryDescription }));

            // Static and non-public properties are never examined, so they can't appear in the
            // form.
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A public property without PlugInPropertyAttribute is left out of the description
                // entirely.
                var propertyAttribute = property.GetCustomAttribute<PlugInPropertyAttribute>(true);
                if (propertyAttribute == null)
                    continue;

                // Choices are computed only when the attribute names a ValueOptionsGetterType.
                // They are worked out from the property's own type, and may still be null when
                // that type is neither an enum nor an Enumeration.
                description.Properties.Add(new PlugInPropertyDescription(property.Name, propertyAttribute,
                    property.GetCustomAttributes<VisibilityRuleAttribute>(true).ToList(),
                    property.GetCustomAttributes<DisabledRuleAttribute>(true).ToList())
                {
                    ValueOptions = propertyAttribute.ValueOptionsGetterType == null ? null : GetMemberValueOptions(property.PropertyType, propertyAttribute)
                });
            }

            // List.Sort is not stable, so properties sharing an Order, such as several left at the
            // default 0, come out in no guaranteed relative order.
            description.Properties.Sort((a, b) => a.Order.CompareTo(b.Order));
            return description;
        }

        /// <summary>
        /// The choices of a property whose type lists them: an enum's names (or their descriptions), or the members of
        /// an Enumeration by value, without those whose display names the attribute excludes. Null for any other type,
        /// whose choices the server gives.
        /// </summary>
        private static List<PlugInPropertyValueOption> GetMemberValueOptions(Type propertyType, PlugInPropertyAttribute attribute)
        {
            // For an array property, such as MyEnum[], the element type supplies the choices.
            var type = propertyType.IsArray ? propertyType.GetElementType() : propertyType;
            IEnumerable<PlugInPropertyValueOption> options;
            // An enum's public static fields are its members. A member Fast marked
            // [Description("Quick build")] becomes Id "Fast" with DisplayName "Quick build";
            // without a description both are "Fast".
            if (type.IsEnum)
                options = type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f =>
                    new PlugInPropertyValueOption(f.Name, f.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description ?? f.Name));
            else if (typeof(Enumeration).IsAssignableFrom(type))
                options = type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<Enumeration>()
                    .Select(e => new PlugInPropertyValueOption(e.Value.ToString(), e.DisplayName ?? e.Name));
            else
                return null;

            // The exclusion list is comma-separated, trimmed and matched to DisplayName ignoring
            // case, so "Fast, slow" drops options shown as "fast" or "Slow". It is matched on the
            // display name, not the Id.
            var excluded = (attribute.ValueOptionsGetterExcludeDisplayNames ?? string.Empty).Split(',').Select(n => n.Trim());
            return options.Where(o => !excluded.Contains(o.DisplayName, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Gets the current value of the described property of the instance.
        /// </summary>
        public object GetInstancePropertyValue(T instance, PlugInPropertyDescription propertyDescription)
        {
            // The property is looked up by name on the instance's runtime type, so a description
            // must be used with an instance of a type that has that public property.
            var property = instance.GetType().GetProperty(propertyDescription.PropertyName, BindingFlags.Public | BindingFlags.Instance);
            // No such property, for example when the description came from another plug-in type,
            // gives an ArgumentException naming both the plug-in type and the property.
            if (property == null)
                throw new ArgumentException("The plug-in '" + instance.GetType().Name + "' has no property '" + propertyDescription.PropertyName + "'.");
            // Value types come back boxed; a reference property that is unset gives null.
            return property.GetValue(instance, null);
        }
    }

    /// <summary>
    /// A plug-in, as its forms show it.
    /// </summary>
    [Serializable]
    public class PlugInDescription
    {
        public string Name { get; set; }

        public string Category { get; set; }

        public string HelpUrl { get; set; }

        public bool Deprecated { get; set; }

        public string DeprecatedDescription { get; set; }

        public bool NonEditable { get; set; }

        public string DefaultTabName { get; set; }

        /// <summary>
        /// Starts as an empty list so GetPlugInDescriptionFromInstance can add to it without a null
        /// check.
        /// </summary>
        public List<PlugInPropertyDescription> Properties { get; set; } = new List<PlugInPropertyDescription>();

        public List<PlugInGroupOrder> GroupOrder { get; set; } = new List<PlugInGroupOrder>();

        public List<PlugInCategoryDescription> CategoryDescriptions { get; set; } = new List<PlugInCategoryDescription>();
    }

    /// <summary>
    /// Pairs a group name with its position, copied from a PlugInGroupOrderAttribute.
    /// </summary>
    [Serializable]
    public class PlugInGroupOrder
    {
        public PlugInGroupOrder(string groupName, int groupOrder)
        {
            GroupName = groupName;
            GroupOrder = groupOrder;
        }

        public string GroupName { get; set; }

        public int GroupOrder { get; set; }
    }

    /// <summary>
    /// Pairs a category name with its heading text, copied from a
    /// PlugInCategoryDescriptionAttribute.
    /// </summary>
    [Serializable]
    public class PlugInCategoryDescription
    {
        public string CategoryName { get; set; }

        public string CategoryDescription { get; set; }
    }

    /// <summary>
    /// A plug-in property, as the forms show it.
    /// </summary>
    [Serializable]
    public partial class PlugInPropertyDescription
    {
        public PlugInPropertyDescription(string name, string description, string groupName, string toolTip, string defaultValue,
            PlugInPropertyType type, int order, string category, bool readOnly, int? precision, decimal? step,
            List<PlugInPropertyValueOption> valueOptions, int maxLength, PluginValidationType customValidationType, int textareaRows)
        {
            // Label and property name both take the same name here, so the form shows the
            // property's own name.
            PropertyName = name;
            Name = name;
            Description = description;
            Group = groupName;
            HoverInformation = toolTip;
            Default = defaultValue;
            Type = type;
            Order = order;
            Category = category;
            ValueOptions = valueOptions;
            MaxLength = maxLength;
            Validation = customValidationType;
        }

        /// <summary>
        /// Copies the attribute's settings one by one; a setting added to PlugInPropertyAttribute
        /// reaches the form only once it is copied here as well.
        /// </summary>
        public PlugInPropertyDescription(string propertyName, PlugInPropertyAttribute attribute,
            List<VisibilityRuleAttribute> visibilityRules, List<DisabledRuleAttribute> disabledRules)
        {
            PropertyName = propertyName;
            // [PlugInProperty("Server", "Host name")] on a property Host gives Name "Host name".
            // Without the text, Name is "Host".
            Name = attribute.Text ?? propertyName;
            // The attribute's first argument, the group header text, becomes the category the
            // property is listed under.
            Category = attribute.PropertyGroupHeaderText;
            Group = attribute.Group;
            Type = attribute.Type;
            Order = attribute.Order;
            Default = attribute.Default;
            Description = attribute.Description;
            IsRequired = attribute.IsRequired;
            Validation = attribute.Validation;
            CustomValidationRegex = attribute.CustomValidationRegex;
            CustomValidationMessage = attribute.CustomValidationMessage;
            MaxLength = attribute.MaxLength;
            Size = attribute.Size;
            Expandable = attribute.Expandable;
            Patternable = attribute.Patternable;
            PlaceHolderText = attribute.PlaceHolderText;
            HoverInformation = attribute.HoverInformation;
            UseSmallInputBox = attribute.UseSmallInputBox;
            WiderLabel = attribute.WiderLabel;
            FullWidth = attribute.FullWidth;
            TimeSpanUnits = attribute.TimeSpanUnits;
            UseTextBoxForSingleValueOption = attribute.UseTextBoxForSingleValueOption;
            NameForSingleValueOptionTextBox = attribute.NameForSingleValueOptionTextBox;
            DescriptionForSingleValueOptionTextBox = attribute.DescriptionForSingleValueOptionTextBox;
            VisibilityRuleEvaluationType = attribute.VisibilityRuleEvaluationType;
            HasAssociatedUserNameField = attribute.HasAssociatedUserNameField;
            IsUserNameField = attribute.IsUserNameField;
            Protected = attribute.Protected;
            RequiresReset = attribute.RequiresReset;
            IsIdentifying = attribute.IsIdentifying;
            IsIdentifyingUrl = attribute.IsIdentifyingUrl;
            PermissionsRequired = attribute.PermissionsRequired;
            // The rule lists are stored as given; the manager passes new lists built from the
            // property's attributes.
            VisibilityRules = visibilityRules;
            DisabledRules = disabledRules;
        }

        /// <summary>
        /// The label of the property.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The name of the plug-in class's property.
        /// </summary>
        public string PropertyName { get; set; }

        public string Category { get; set; }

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

        public bool UseTextBoxForSingleValueOption { get; set; }

        public string NameForSingleValueOptionTextBox { get; set; }

        public string DescriptionForSingleValueOptionTextBox { get; set; }

        public PlugInPropertyRuleEvaluationType VisibilityRuleEvaluationType { get; set; }

        public bool HasAssociatedUserNameField { get; set; }

        public bool IsUserNameField { get; set; }

        /// <summary>
        /// Warning text shown before the value is changed; null means the property is not
        /// protected.
        /// </summary>
        public string Protected { get; set; }

        public bool RequiresReset { get; set; }

        public bool IsIdentifying { get; set; }

        public bool IsIdentifyingUrl { get; set; }

        public string PermissionsRequired { get; set; }

        public List<VisibilityRuleAttribute> VisibilityRules { get; set; }

        public List<DisabledRuleAttribute> DisabledRules { get; set; }

        public List<ConditionalValueRuleAttribute> ConditionalValueRules { get; set; }

        public List<ConditionalDefaultRuleAttribute> ConditionalDefaultRules { get; set; }

        /// <summary>
        /// Null when the description lists no choices of its own.
        /// </summary>
        public List<PlugInPropertyValueOption> ValueOptions { get; set; }

        public bool UseFileSpecs { get; set; }

        public string FileSpecs { get; set; }
    }
}
