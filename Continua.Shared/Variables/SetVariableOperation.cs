namespace Continua.Variables.Common
{
    /// <summary>
    /// How a new value is applied to a variable.
    /// </summary>
    public enum SetVariableOperation
    {
        Replace,
        Increment,
        Append
    }
}
