namespace Continua.API.PlugIns
{
    /// <summary>
    /// How a plug-in property is edited in the web forms.
    /// </summary>
    public enum PlugInPropertyType
    {
        GeneralTextBox,
        Text,
        TextArea,
        CodeArea,
        Password,
        Integer,
        Boolean,
        DateTime,
        Date,
        Time,
        TimeSpan,
        LabelTime,
        SpecialTextBox,
        HiddenValue,
        DropdownList,
        RadioButtons,
        MultipleSelection,
        Selector,
        SelectorMultiple,
        NameValuePairSelection,
        NameValuePairList
    }

    /// <summary>
    /// How a rule compares the value of the property it watches.
    /// </summary>
    public enum PlugInRuleOperator
    {
        Equal,
        NotEqual,
        Contains,
        NotContains,
        ContainsKey,
        ContainsTag,
        IsContained,
        In,
        IsEmpty,
        PropertyBool
    }

    /// <summary>
    /// Whether all or any of a property's visibility rules must hold.
    /// </summary>
    public enum PlugInPropertyRuleEvaluationType
    {
        All,
        Any,
        CacheAndRecheckBeforeGettingValueOptions
    }

    /// <summary>
    /// The check made on a property's value.
    /// </summary>
    public enum PluginValidationType
    {
        None,
        Standard = None,
        Required,
        NonEmptyOrRequired,
        Integer,
        PositiveInteger,
        Url,
        SafeName,
        Pretty
    }
}
