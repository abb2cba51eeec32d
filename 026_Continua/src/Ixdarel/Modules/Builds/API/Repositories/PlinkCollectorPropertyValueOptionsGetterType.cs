using Ixdarel.Modules.Builds.API.Repositories;
using Ixdarel.Modules.Builds.Enums;
using Ixdarel.Shared.PropertyCollectors;

namespace Ixdarel.Modules.Builds.API.Repositories
{
    public class PlinkCollectorPropertyValueOptionsGetterType
    {
    }
}
