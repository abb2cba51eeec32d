using System;

namespace Continua.Shared.PropertyCollectors
{
    /// <summary>
    /// A property collector that finds a value (such as the path of a tool) on a server or agent.
    /// </summary>
    [Serializable]
    public class PropertyCollectorDefinition
    {
    }
}
