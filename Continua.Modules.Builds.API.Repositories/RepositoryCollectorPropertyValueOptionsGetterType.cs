/*
 * Declares an empty public class with no fields, properties or methods either.
 */
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.PropertyCollectors;

namespace Continua.Modules.Builds.API.Repositories
{
    public class RepositoryCollectorPropertyValueOptionsGetterType
    {
    }
}
