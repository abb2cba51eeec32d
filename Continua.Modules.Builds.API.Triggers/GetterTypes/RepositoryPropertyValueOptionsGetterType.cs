/*
 * Declares a memberless public class, so its type identity is all it offers.
 */
namespace Continua.Modules.Builds.API.Triggers.GetterTypes
{
    public class RepositoryPropertyValueOptionsGetterType
    {
    }
}
