/*
 * Tests the TFS client program from start to finish. Each test writes changesets into a temporary
 * folder through TfsFolder and runs the client with arguments such as -action check or -action
 * get. It then checks the exit code, the XML or text the client printed, and the files left in a
 * working folder. ThreeChangesets builds the shared three-changeset history. Hash recomputes the
 * base64 MD5 values found in the client's hash dictionary file, so that file's lines can be
 * compared exactly. The get tests run the client twice on one working folder, so the second run
 * starts from what the first left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace TfsClient.Tests
{
    public class TfsClientTests
    {
        /// <summary>
        /// A UTC time long before any changeset date. A file's last write time is set to it, and
        /// finding it unchanged after a run shows the client did not rewrite that file.
        /// </summary>
        private static readonly DateTime Old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Changeset 1 adds four files, 2 edits src/a.cs and deletes src/b.cs, and 3 deletes the
        /// whole docs folder and adds src/c.cs. At revision 3 the tree therefore holds only
        /// readme.txt, src/a.cs and src/c.cs, which are the entries the get test expects in the
        /// hash dictionary.
        /// </summary>
        private static TfsFolder ThreeChangesets()
        {
            var tfs = new TfsFolder();
            tfs.Changeset("Proj", 1, "alice", "2024-05-01T09:00:00Z", "First",
                ("Add", "$/Proj/readme.txt", "hello"),
                ("Add", "$/Proj/src/a.cs", "class A {}"),
                ("Add", "$/Proj/src/b.cs", "class B {}"),
                ("Add", "$/Proj/docs/old.txt", "old"));
            tfs.Changeset("Proj", 2, "bob", "2024-05-02T10:30:00Z", "Second",
                ("Edit", "$/Proj/src/a.cs", "class A { int x; }"),
                ("Delete", "$/Proj/src/b.cs", null));
            tfs.Changeset("Proj", 3, "carol", "2024-05-03T11:00:00Z", "Third",
                ("Delete", "$/Proj/docs", null),
                ("Add", "$/Proj/src/c.cs", "class C {}"));
            return tfs;
        }

        /// <summary>
        /// MD5 over the UTF-8 bytes of the content, base64 encoded, matching the part after "|" in
        /// each dictionary line, e.g. "readme.txt|" followed by Hash("hello").
        /// </summary>
        private static string Hash(string content)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }

        [Fact]
        public void CheckPrintsTheChangesAfterTheRevision()
        {
            var tfs = ThreeChangesets();

            // Revision 1 is the one already known, so the output lists only later changesets, 2
            // and 3, in ascending order.
            var exitCode = tfs.Run(out var output, "-repositorypath", "$/Proj", "-action", "check", "-revision", "1", "-loglevel", "Normal");

            Assert.Equal(0, exitCode);
            // The output is an XML document whose root holds one change element per changeset,
            // each with version, user and date attributes, a comment element and a files list
            // whose file elements carry the action and the server path.
            var changes = XDocument.Parse(output).Root.Elements("change").ToList();
            Assert.Equal(new[] { "2", "3" }, changes.Select(c => (string)c.Attribute("version")));
            Assert.Equal(new[] { "bob", "carol" }, changes.Select(c => (string)c.Attribute("user")));
            // The date attribute is written in local time, so the expected UTC time is converted
            // with ToLocalTime before the two are compared.
            Assert.Equal(new DateTime(2024, 5, 2, 10, 30, 0, DateTimeKind.Utc).ToLocalTime(), DateTime.Parse((string)changes[0].Attribute("date")));
            Assert.Equal("Second", (string)changes[0].Element("comment"));
            Assert.Equal(new[] { "Edit $/Proj/src/a.cs", "Delete $/Proj/src/b.cs" },
                changes[0].Element("files").Elements("file").Select(f => (string)f.Attribute("action") + " " + f.Value));
            Assert.Equal(new[] { "Delete $/Proj/docs", "Add $/Proj/src/c.cs" },
                changes[1].Element("files").Elements("file").Select(f => (string)f.Attribute("action") + " " + f.Value));

            // A change outside the relative folder under the branch is no new change of that folder.
            tfs.Changeset("Proj", 4, "dave", "2024-05-04T09:00:00Z", "Fourth", ("Edit", "$/Proj/readme.txt", "hi"));
            Assert.Equal(0, tfs.Run(out output, "-repositorypath", "$/Proj", "-relativefolderunderbranch", "src", "-action", "check", "-revision", "3", "-loglevel", "Normal"));
            Assert.Empty(XDocument.Parse(output).Root.Elements("change"));
        }

        [Fact]
        public void ChangesOnTwoBranchesComeAsOneChangePerBranch()
        {
            var tfs = new TfsFolder();
            tfs.Changeset("Proj", 1, "alice", "2024-05-01T09:00:00Z", "Start",
                ("Add", "$/Proj/Main/a.cs", "a"),
                ("Branch", "$/Proj/Dev/a.cs", "a"));
            tfs.Changeset("Proj", 2, "bob", "2024-05-02T09:00:00Z", "Both",
                ("Edit", "$/Proj/Main/a.cs", "main"),
                ("Edit", "$/Proj/Dev/a.cs", "dev"),
                ("Add", "$/Proj/Main/b.cs", "b"));
            // branches.txt is written after the changesets because it goes into the project folder
            // that Changeset creates. With Main and Dev listed, changeset 2 is reported once per
            // branch.
            tfs.Branches("Proj", "$/Proj/Main", "$/Proj/Dev");

            var exitCode = tfs.Run(out var output, "-repositorypath", "$/Proj", "-action", "check", "-revision", "1", "-loglevel", "Normal");

            Assert.Equal(0, exitCode);
            var changes = XDocument.Parse(output).Root.Elements("change").ToList();
            // Each entry reads "branch version fileCount". Main gets 2 files (the edit of a.cs and
            // the add of b.cs) and Dev gets 1 (its edit of a.cs). Both keep version 2 and the
            // changeset's comment.
            Assert.Equal(new[] { "$/Proj/Main 2 2", "$/Proj/Dev 2 1" },
                changes.Select(c => (string)c.Attribute("branch") + " " + (string)c.Attribute("version") + " " + c.Element("files").Elements().Count()));
            Assert.All(changes, c => Assert.Equal("Both", (string)c.Element("comment")));
        }

        [Fact]
        public void GetFillsAnEmptyFolderThenUpdatesDeletesAndSkipsUnchangedFiles()
        {
            var tfs = ThreeChangesets();
            var work = TfsFolder.NewWorkingFolder();

            // The first get, at revision 1, into an empty folder writes all four files added by
            // changeset 1.
            Assert.Equal(0, tfs.Run(out var output, "-repositorypath", "$/Proj", "-action", "get", "-revision", "1", "-workingdirectory", work));

            Assert.Equal("hello", File.ReadAllText(Path.Combine(work, "readme.txt")));
            Assert.Equal("class A {}", File.ReadAllText(Path.Combine(work, "src", "a.cs")));
            Assert.Equal("class B {}", File.ReadAllText(Path.Combine(work, "src", "b.cs")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(work, "docs", "old.txt")));

            // readme.txt is not touched by changesets 2 or 3, so if the next get leaves it alone
            // its old time survives. extra.tmp is not in the repository and must be removed.
            File.SetLastWriteTimeUtc(Path.Combine(work, "readme.txt"), Old);
            File.WriteAllText(Path.Combine(work, "extra.tmp"), "not in TFS");

            Assert.Equal(0, tfs.Run(out output, "-repositorypath", "$/Proj", "-action", "get", "-revision", "3", "-workingdirectory", work));

            Assert.Equal(Old, File.GetLastWriteTimeUtc(Path.Combine(work, "readme.txt")));
            Assert.Equal("class A { int x; }", File.ReadAllText(Path.Combine(work, "src", "a.cs")));
            Assert.Equal("class C {}", File.ReadAllText(Path.Combine(work, "src", "c.cs")));
            Assert.False(File.Exists(Path.Combine(work, "src", "b.cs")));
            // The whole docs folder disappears because changeset 3 deleted it as a folder, not
            // file by file.
            Assert.False(Directory.Exists(Path.Combine(work, "docs")));
            Assert.False(File.Exists(Path.Combine(work, "extra.tmp")));
            // The dictionary lines may begin with a byte order mark, which is trimmed. One line
            // holds the revision ("3") and the rest are "path|hash" with forward slashes. The
            // ordinal sort places "3" before the letters.
            var hashes = File.ReadAllLines(Path.Combine(work, "._Continua_CI_file_hash_dictionary")).Select(l => l.TrimStart('\uFEFF'));
            Assert.Equal(new[] { "3", "readme.txt|" + Hash("hello"), "src/a.cs|" + Hash("class A { int x; }"), "src/c.cs|" + Hash("class C {}") },
                hashes.OrderBy(l => l, StringComparer.Ordinal));
        }

        [Fact]
        public void WithNoHashDictionaryAFileIsHashedAndKeptAndALocallyChangedOneIsFetchedAgain()
        {
            var tfs = ThreeChangesets();
            var work = TfsFolder.NewWorkingFolder();
            Assert.Equal(0, tfs.Run(out var output, "-repositorypath", "$/Proj", "-action", "get", "-workingdirectory", work));
            // With the dictionary gone the client must hash the files on disk. readme.txt matches
            // and keeps its old time, while the locally edited a.cs differs and is fetched again.
            // The printed summary must report one download and two computed hashes.
            File.Delete(Path.Combine(work, "._Continua_CI_file_hash_dictionary"));
            File.SetLastWriteTimeUtc(Path.Combine(work, "readme.txt"), Old);
            File.WriteAllText(Path.Combine(work, "src", "a.cs"), "changed here");

            Assert.Equal(0, tfs.Run(out output, "-repositorypath", "$/Proj", "-action", "get", "-workingdirectory", work));

            Assert.Equal(Old, File.GetLastWriteTimeUtc(Path.Combine(work, "readme.txt")));
            Assert.Equal("class A { int x; }", File.ReadAllText(Path.Combine(work, "src", "a.cs")));
            Assert.Contains("Finished tasks for downloading 1 source files for TFS repository path '$/Proj/'. 2 file hashes were computed", output);
        }

        [Fact]
        public void GetOfARelativeFolderFillsTheWorkingFolderWithItsContent()
        {
            var tfs = ThreeChangesets();
            var work = TfsFolder.NewWorkingFolder();

            // With -relativefolder src the contents of $/Proj/src land directly in the working
            // folder: a.cs and c.cs (b.cs was deleted in changeset 2) plus the hash dictionary,
            // with no src subfolder.
            Assert.Equal(0, tfs.Run(out var output, "-repositorypath", "$/Proj", "-relativefolder", "src", "-action", "get", "-workingdirectory", work));

            Assert.Equal(new[] { "._Continua_CI_file_hash_dictionary", "a.cs", "c.cs" },
                Directory.GetFileSystemEntries(work).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// Four refusals: a project that does not exist, a repository path that is a subfolder
        /// rather than a team project, a relative folder that is missing, and a relative folder
        /// that names a file. Each must end with exit code 2 and the message at the start of the
        /// output.
        /// </summary>
        [Theory]
        [InlineData("$/Nope", "", "[ERROR] Team Project '$/Nope' does not exist on the server as a TFS repository.")]
        [InlineData("$/Proj/src", "", "[ERROR] Team Project '$/Proj/src' does not exist on the server as a TFS repository.")]
        [InlineData("$/Proj", "gone", "[ERROR] Path '$/Proj/gone' does not exist on the server")]
        [InlineData("$/Proj", "readme.txt", "[ERROR] Path '$/Proj/readme.txt' is not a folder on the server")]
        public void WhatValidateRefusesEndsWithExitCode2AndItsMessage(string repositoryPath, string relativeFolder, string message)
        {
            var tfs = ThreeChangesets();

            // In the first two cases the relative folder is passed as an empty argument, so the
            // refusal comes from the repository path alone.
            var exitCode = tfs.Run(out var output, "-repositorypath", repositoryPath, "-relativefolder", relativeFolder, "-action", "check");

            Assert.Equal(2, exitCode);
            Assert.StartsWith(message, output);
        }
    }
}
