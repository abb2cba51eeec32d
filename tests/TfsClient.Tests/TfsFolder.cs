/*
 * Writes a TFS repository as plain files under a fresh temporary folder. Each project gets
 * changesets/<id>/changeset.xml plus a files tree with the changed contents, and optionally a
 * branches.txt. The client is run against it with the folder's file URL as server. Branches writes
 * into the project folder and does not create it, so a project's first Changeset must come before
 * its Branches.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TfsClient.Tests
{
    /// <summary>
    /// Writes a TFS repository in the folder layout the TeamFoundation stand-in serves (see
    /// stubs/TeamFoundation/Repository.cs) and starts the client on it.
    /// </summary>
    internal class TfsFolder
    {
        /// <summary>
        /// A new GUID per instance gives each test its own repository root; nothing here deletes
        /// it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "tfs-" + Guid.NewGuid().ToString("N"));

        public TfsFolder()
        {
            Directory.CreateDirectory(_root);
        }

        public string Url
        {
            get { return new Uri(_root).AbsoluteUri; }
        }

        public void Branches(string project, params string[] branchPaths)
        {
            File.WriteAllLines(Path.Combine(_root, project, "branches.txt"), branchPaths);
        }

        /// <summary>
        /// Each change is (type, server path, content); a null content adds no file content.
        /// </summary>
        public void Changeset(string project, int id, string user, string date, string comment, params (string Type, string Item, string Content)[] changes)
        {
            string folder = Path.Combine(_root, project, "changesets", id.ToString());
            Directory.CreateDirectory(folder);

            new XElement("changeset", new XAttribute("user", user), new XAttribute("date", date),
                new XElement("comment", comment),
                changes.Select(c => new XElement("change", new XAttribute("type", c.Type), new XAttribute("item", c.Item)))).Save(Path.Combine(folder, "changeset.xml"));

            foreach (var change in changes.Where(c => c.Content != null))
            {
                // The content path is the server path with its "$/Project/" prefix cut off, e.g.
                // "$/Proj/src/a.cs" becomes files/src/a.cs. Every item with content must start
                // with that prefix.
                string file = Path.Combine(folder, "files", change.Item.Substring(("$/" + project + "/").Length));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, change.Content);
            }
        }

        public int Run(out string output, params string[] args)
        {
            // -server and -tfsversion 2013 are put in front, so callers pass only the action's own
            // arguments.
            return Programs.Run("Continua.TFS2013.exe", out output, new[] { "-server", Url, "-tfsversion", "2013" }.Concat(args).ToArray());
        }

        public static string NewWorkingFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tfs-work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
