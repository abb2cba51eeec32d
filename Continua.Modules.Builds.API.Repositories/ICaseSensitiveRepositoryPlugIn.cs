using System.Collections.Generic;
using JetBrains.Annotations;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// For repositories whose file paths are compared case-sensitively when working out modified
    /// files.
    /// </summary>
    [PublicAPI]
    public interface ICaseSensitiveRepositoryPlugIn
    {
        /// <summary>
        /// Get a list of modified files relative to the specified revision.  
        /// </summary>
        /// <param name="context">The repository execution context.</param>
        /// <param name="preUpdateWorkingRevision">The working revision from the previous piece of work.</param>
        /// <param name="workingFolder">The working folder to monitor.</param>
        List<string> GetListOfModifiedFiles(IRepositoryExecutionContext context, string workingFolder, string preUpdateWorkingRevision);
    }
}
