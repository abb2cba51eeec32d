namespace Continua.Web.PlugIn
{
    /// <summary>
    /// Which kind of plug-in property rule a client-side rule carries out.
    /// </summary>
    public enum RuleType
    {
        Visibility,
        ConditionalValue,
        Disabled,
        ConditionalDefault
    }
}
