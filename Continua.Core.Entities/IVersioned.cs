/*
 * Adds a settable integer version; T must be a reference type.
 */
namespace Continua.Core.Entities
{
    public interface IVersioned<T>
        where T : class
    {
        int Version { get; set; }
    }
}
