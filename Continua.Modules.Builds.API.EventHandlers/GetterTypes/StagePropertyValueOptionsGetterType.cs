namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Constant to be used in PropertyValueOptions attribute
    /// </summary>
    public class StagePropertyValueOptionsGetterType
    {
    }
}
