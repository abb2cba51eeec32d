using System;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// A branch that is open in a repository.
    /// </summary>
    [Serializable]
    public class OpenBranchInfo
    {
    }
}
