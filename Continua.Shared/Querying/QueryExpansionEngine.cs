namespace Continua.Querying
{
    /// <summary>
    /// Expands expressions at design time; the build server hands one out through the build event build manager.
    /// </summary>
    public class QueryExpansionEngine
    {
    }
}
