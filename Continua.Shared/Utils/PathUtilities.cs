using System.IO;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Path helpers that accept both '\' and '/' as separators.
    /// </summary>
    public static partial class PathUtilities
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(Normalise(path1), Normalise(path2));
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(Normalise(path));
        }

        /// <summary>
        /// Makes a relative path absolute under the workspace; a rooted path is returned as it is.
        /// </summary>
        public static string AnchorPathToWorkspace(string path, string workspacePath)
        {
            var normalised = Normalise(path);
            if (Path.IsPathRooted(normalised) || string.IsNullOrEmpty(workspacePath))
                return normalised;
            return Path.Combine(Normalise(workspacePath), normalised.TrimStart(Path.DirectorySeparatorChar));
        }

        private static string Normalise(string path)
        {
            return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
