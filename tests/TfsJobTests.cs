/*
 * Tests the Team Foundation version control jobs against a server that is a local folder whose
 * Project folder holds a.txt with the text "server". The constructor seeds that folder, and xUnit
 * builds a new instance for each test, so every test starts from the same server contents. Each
 * test builds a context with Context, gets a job from the inherited Create, and checks return
 * values, the files under Work and the server folder, or Log lines.
 */
using System;
using System.IO;
using System.Net;
using Bralavia.SourceVersionControl.Dtos;
using Xunit;

namespace Bralavia.SourceVersionControl.Tests
{
    /// <summary>
    /// Runs the Team Foundation jobs on the stand-in in stubs/, whose server is a folder.
    /// </summary>
    public class TfsJobTests : Library
    {
        /// <summary>
        /// Folder under the inherited Root that plays the server; its file URI becomes SourceUrl.
        /// </summary>
        private readonly string _server;

        public TfsJobTests()
        {
            _server = Path.Combine(Root, "server");
            Directory.CreateDirectory(Path.Combine(_server, "Project"));
            File.WriteAllText(Path.Combine(_server, "Project", "a.txt"), "server");
        }

        /// <summary>
        /// Only the workspace name and user vary between tests, so two contexts with the same name
        /// address the same workspace on Work.
        /// </summary>
        private VersionControlContextDto Context(string workspace, string user = "user")
        {
            return new VersionControlContextDto
            {
                Type = VersionControlType.TFS,
                LogAction = Log.Add,
                Credentials = new NetworkCredential(user, "secret", "DOMAIN"),
                SourceUrl = new Uri(_server).AbsoluteUri,
                SourcePath = Work,
                ServerPath = "$/Project",
                Workspace = workspace,
                IncludeAddItems = true
            };
        }

        [Fact]
        public void CheckCredentials_TrueWithUserName_FalseAndLoggedWithout()
        {
            Assert.True(Create(Context("ws")).CheckCredentials());

            // An empty user name makes the check return false and write an "Unauthorized user" log
            // line.
            Assert.False(Create(Context("ws", "")).CheckCredentials());
            Assert.Contains(Log, line => line.Contains("Unauthorized user"));
        }

        [Fact]
        public void GetCode_FalseWhenAFileCannotBeWritten_DeletesOlderWorkspaceOnSamePathThenGetsLatest()
        {
            // A folder named a.txt blocks writing the server's a.txt, so the get fails.
            Directory.CreateDirectory(Path.Combine(Work, "a.txt"));
            Assert.False(Create(Context("blocked")).GetCode());

            Assert.True(Create(Context("old")).GetCode());
            File.WriteAllText(Path.Combine(Work, "stale.txt"), "stale");

            // "new" maps the same Work path as "old", so the old workspace and its extra files
            // must go before the latest version is fetched.
            Assert.True(Create(Context("new")).GetCode());

            Assert.False(File.Exists(Path.Combine(Work, "stale.txt")));
            Assert.Equal("server", File.ReadAllText(Path.Combine(Work, "a.txt")));
            // False because getting "new" already deleted the "old" workspace.
            Assert.False(Create(Context("old")).Clear());
        }

        [Fact]
        public void UploadCode_ChecksInEditedAndAddedFiles()
        {
            var versionControl = Create(Context("ws"));
            Assert.True(versionControl.GetCode());
            File.WriteAllText(Path.Combine(Work, "a.txt"), "edited");
            Directory.CreateDirectory(Path.Combine(Work, "sub"));
            File.WriteAllText(Path.Combine(Work, "sub", "b.txt"), "added");

            // IncludeAddItems lets the new sub/b.txt be checked in with the edit.
            Assert.True(versionControl.UploadCode("upload"));

            Assert.Equal("edited", File.ReadAllText(Path.Combine(_server, "Project", "a.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(_server, "Project", "sub", "b.txt")));
        }

        [Fact]
        public void CreateTag_LabelsServerPathOnce()
        {
            Assert.True(Create(Context("ws")).CreateTag("L1"));
            // A label name can exist only once on the server path.
            Assert.False(Create(Context("ws")).CreateTag("L1"));
        }

        [Fact]
        public void IsTag_IsFalse()
        {
            Assert.False(Create(Context("ws")).IsTag());
        }

        [Fact]
        public void Clear_DeletesWorkspaceAndLocalFolder()
        {
            Assert.True(Create(Context("ws")).GetCode());

            Assert.True(Create(Context("ws")).Clear());

            Assert.False(Directory.Exists(Work));
            // Clear also frees the workspace name, so it can be used again.
            Assert.True(Create(Context("ws")).GetCode());
        }
    }
}
