using System;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// A completion offered for a query while it is typed.
    /// </summary>
    [Serializable]
    public class Suggestion
    {
    }

    /// <summary>
    /// How one execution of a build action ended.
    /// </summary>
    public enum SteppingActionResult
    {
        None,
        Success,
        Failure
    }
}
