/*
 * Declares a public class with no members, so only its type is available to callers.
 */
namespace Continua.Modules.Builds.API.Triggers.GetterTypes
{
    public class ConfigurationPropertyValueOptionsGetterType
    {
    }
}
