/*
 * Yields the logs to migrate: the path itself when it is an existing file, or, for a directory,
 * files named exactly "log", searched in subfolders only when recursive is set; any other path
 * yields nothing.
 */
using System.Collections.Generic;
using System.IO;

namespace Continua.BuildLogMigrator
{
    public static class BuildLogFinder
    {
        public static IEnumerable<string> GetLogFiles(string path, bool recursive)
        {
            if (File.Exists(path))
            {
                yield return path;
            }

            if (Directory.Exists(path))
            {
                var files = Directory.EnumerateFiles(path, "log", recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    yield return file;
                }
            }
        }
    }
}
