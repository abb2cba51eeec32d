/*
 * Extends the entity contract with a settable string name.
 */
namespace Continua.Core.Entities
{
    public interface INamedEntity : IEntity
    {
        string Name { get; set; }
    }
}
