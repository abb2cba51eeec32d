// The entity files import this namespace; the interfaces they use (IEntity, INamedEntity, IVersioned, ISecurable)
// are declared with the entities in Continua.Core.Entities, so it holds nothing.
namespace Continua.Core.EntityInterfaces
{
}
