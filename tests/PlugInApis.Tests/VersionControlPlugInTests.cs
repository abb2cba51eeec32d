/*
 * Exercises VersionControlPlugIn.RunProcess through a minimal plug-in whose client executable is
 * sh, so any shell script can act as the version control client. The client's path is read from a
 * server property built from PropertyNamespace: "Test.Client" looks up the lowercased key
 * test.client.path. The first test checks a failing run: its exit code, the full output, and the
 * decrypted Password masked in the exception message. The second test checks a successful run and
 * the errors raised for a missing executable and a missing path property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Xunit;

namespace Continua.PlugInApis.Tests
{
    // No repository plug-in exists in the tree: this is the smallest one, running a shell as its client.
    public class TestVersionControlPlugIn : VersionControlPlugIn
    {
        public override string ExecutableFileName => "sh";

        /// <summary>
        /// Marked with the Password property type. The first test shows that this property's
        /// decrypted value is masked in failure messages.
        /// </summary>
        [PlugInProperty("Repository", "Password", Type = PlugInPropertyType.Password)]
        public string Password { get; set; }

        [PlugInProperty("Repository", "User Name")]
        public string UserName { get; set; }

        /// <summary>
        /// Runs sh -c with the script. When executablePath is given, it replaces the path taken
        /// from the server properties.
        /// </summary>
        public string Run(IRepositoryExecutionContext context, string script, string executablePath = null)
        {
            return RunProcess(context, new ProcessArguments { "-c", script }, executablePath: executablePath);
        }

        public override string GetDescription() => "test";
        public override string GetRepoTypeName() => "Test";
        public override string GetRepoUrl() => "http://127.0.0.1/repo";
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache) => null;
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache) => true;
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset) => true;
    }

    public class VersionControlPlugInTests
    {
        /// <summary>
        /// The folder holding sh, preferring /bin and otherwise /usr/bin. The tests join "sh" back
        /// onto it to form the client path.
        /// </summary>
        private static readonly string ShellFolder = Path.GetDirectoryName(File.Exists("/bin/sh") ? "/bin/sh" : "/usr/bin/sh");

        [Fact]
        public void FailedRunMasksDecryptedPasswordInMessageButKeepsFullOutput()
        {
            // The password is stored encrypted, the form a configured plug-in holds it in.
            var plugIn = new TestVersionControlPlugIn { PropertyNamespace = "Test.Client", Password = "hunter22".Encrypt(), UserName = "bob" };
            var context = new TestRepositoryContext(new Dictionary<string, string> { { "test.client.path", Path.Combine(ShellFolder, "sh") } });

            // The script writes the password as hunter$((20+2)), which the shell expands to
            // hunter22. The plain password therefore appears only in the process output, not in
            // the script text.
            var ex = Assert.Throws<ProcessException>(() => plugIn.Run(context, "echo \"fatal: auth failed for bob:hunter$((20+2))@host\"; exit 3"));

            Assert.Equal(3, ex.ExitCode);
            // In the message, the password becomes eight asterisks while the user name and host
            // around it are kept.
            Assert.Contains("bob:********@host", ex.Message);
            Assert.DoesNotContain("hunter22", ex.Message);
            // Output keeps the text unmasked, so the full client output is still available to
            // whoever catches the exception.
            Assert.Contains("bob:hunter22@host", ex.Output);
        }

        [Fact]
        public void SuccessfulRunReturnsOutputAndMissingClientIsReported()
        {
            var plugIn = new TestVersionControlPlugIn { PropertyNamespace = "Test.Client" };
            var context = new TestRepositoryContext(new Dictionary<string, string> { { "test.client.path", Path.Combine(ShellFolder, "sh") } });

            // The return value is the process's standard output, including the trailing newline.
            Assert.Equal("ok" + Environment.NewLine, plugIn.Run(context, "echo ok"));

            // The override path is a random name in the temp folder that does not exist, which
            // raises ToolNotFoundException.
            Assert.Throws<ToolNotFoundException>(() => plugIn.Run(context, "true", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
            // With no server properties, the failure is a PlugInExecutionException whose message
            // names the lowercased property key.
            var noCollector = Assert.Throws<PlugInExecutionException>(() => plugIn.Run(new TestRepositoryContext(new Dictionary<string, string>()), "true"));
            Assert.Contains("'test.client.path'", noCollector.Message);
        }
    }

    /// <summary>
    /// Execution context of a repository with the given server properties.
    /// </summary>
    public class TestRepositoryContext : IRepositoryExecutionContext
    {
        /// <summary>
        /// Only ServerProperties affects these tests. The other members return fixed or default
        /// values.
        /// </summary>
        public TestRepositoryContext(IDictionary<string, string> serverProperties)
        {
            ServerProperties = serverProperties;
        }

        public IDictionary<string, string> ServerProperties { get; }
        public int RepositoryTimeout => 30;
        public CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();
        public CancellationTokenSource ResetCancelTokenSource { get; } = new CancellationTokenSource();

        public void ResetCurrentOperation() { }
        public void SetCurrentOperation(string currentOperation) { }
        public Guid ExecutionId { get; } = Guid.NewGuid();
        public bool IsOnAgent => false;
        /// <summary>
        /// Cancels the reset source when resetting is true and the normal source otherwise.
        /// </summary>
        public void RequestTerminate(bool resetting = false) => (resetting ? ResetCancelTokenSource : CancelTokenSource).Cancel();
        public void SetCancellationTokens() { }
        public DateTime LatestCachedUpdate { get; set; }
        public DateTime LastChecked { get; set; }
        public int LastChangeSetID { get; set; }
        public string LastChangeSetRevision { get; set; }
        public string LastChangeSetBranch { get; set; }
        public DateTime? LastChangeSetDateTime { get; set; }
        public string RepositoryShortId => "test";
        public Guid RepositoryId { get; } = Guid.NewGuid();
        public Dictionary<string, string> RepositoryState { get; } = new Dictionary<string, string>();
        public string RepositoryName => "Test";
        public ITagFactory RevisionTagFactory => null;
        public ITagInfoFactory TagInfoFactory => null;
        public IChangesetFactory ChangesetFactory => null;
        public IRepositoryBranchFactory BranchFactory => null;
        public string OpenBranchListHashCode { get; set; }
        public void SaveRepoData() { }
        public bool CheckoutFiles => true;
        public string PathExcludePatterns { get; set; }
        public string PathIncludePatterns { get; set; }
        public int PreviousLastChangeSetID { get; set; }
        public string PreviousLastChangeSetRevision { get; set; }
        public DateTime? PreviousLastChangeSetDateTime { get; set; }
        public string PreviousLastChangeSetBranch { get; set; }
        public bool? IsFullClone { get; set; }
        /// <summary>
        /// Returns expressions unchanged and accepts any text as valid.
        /// </summary>
        public string ExpandQueryExpression(string expression, bool throwOnError = true) => expression;
        public (bool, string) ValidateExpression(string text) => (true, null);
        public void Dispose() { }
    }
}
