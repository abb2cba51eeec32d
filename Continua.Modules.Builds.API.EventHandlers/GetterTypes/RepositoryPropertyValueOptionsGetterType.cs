namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Constant that can be inserted in a PropertyValueOptions attribute.
    /// </summary>
    public class RepositoryPropertyValueOptionsGetterType
    {           
    }
}
