namespace Continua.Stepping.Variables
{
    /// <summary>
    /// Value options getter that lists the names of the build's variables.
    /// </summary>
    public class VariableNameValueOptionsGetter
    {
    }
}
