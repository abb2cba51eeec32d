using Continua.Modules.Builds.API.Common;
using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Plug-ins create revision tags through this factory and pair each tag name with its VCS
    /// revision.
    /// </summary>
    [PublicAPI]
    public interface ITagFactory
    {
        /// <summary>
        /// Creates a new tag.
        /// </summary>
        /// <param name="name">Tag name</param>
        /// <param name="vcsRevision">Associated VCS revision</param>
        IRevisionTag CreateTag(string name, string vcsRevision);
    }
}
