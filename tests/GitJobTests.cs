using System;
using System.IO;
using System.Linq;
using System.Net;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using Bralavia.SourceVersionControl.Services;
using Bralavia.SourceVersionControl.Services.Git;
using LibGit2Sharp;
using Xunit;

namespace Bralavia.SourceVersionControl.Tests
{
    public class GitJobTests : Library
    {
        private readonly string _remote;

        /// <summary>
        /// A bare remote whose main has two commits, the tag v1 on the first.
        /// </summary>
        public GitJobTests()
        {
            _remote = Path.Combine(Root, "remote.git");
            string seed = Path.Combine(Root, "seed");
            Git(Root, $"init --bare --initial-branch=main \"{_remote}\"");
            Git(Root, $"init --initial-branch=main \"{seed}\"");
            File.WriteAllText(Path.Combine(seed, "a.txt"), "first");
            File.WriteAllText(Path.Combine(seed, "gone.txt"), "gone");
            Git(seed, "add -A");
            Git(seed, "-c user.name=Seed -c user.email=seed@test commit -m first --date=2024-05-06T10:00:00+00:00");
            Git(seed, "-c user.name=Seed -c user.email=seed@test tag -a v1 -m v1");
            File.WriteAllText(Path.Combine(seed, "a.txt"), "second");
            Git(seed, "-c user.name=Seed -c user.email=seed@test commit -am second --date=2024-05-07T10:00:00+00:00");
            Git(seed, $"push \"{_remote}\" main v1");
        }

        private static void Git(string folder, string arguments)
        {
            new GitCLIExecutor().ExecuteGitCommand(arguments, new VersionControlContextDto { SourcePath = folder, LogAction = _ => { } });
        }

        private VersionControlContextDto Context(string target, bool withGitCLI = false, string prefixTag = null)
        {
            return new VersionControlContextDto
            {
                Type = VersionControlType.GIT,
                LogAction = Log.Add,
                Credentials = new NetworkCredential("user", "secret"),
                SourceUrl = _remote,
                SourcePath = Work,
                Target = target,
                SignatureUser = "Uploader",
                SignatureEmail = "uploader@test",
                WithGitCLI = withGitCLI,
                PrefixTag = prefixTag
            };
        }

        private string RemoteTipSha()
        {
            using (var remote = new Repository(_remote))
            {
                return remote.Branches["main"].Tip.Sha;
            }
        }

        [Fact]
        public void CheckCredentials_TrueForTargetOnRemote()
        {
            Assert.True(Create(Context("main")).CheckCredentials());
        }

        [Fact]
        public void CheckCredentials_MissingTargetFailsAfterRetries()
        {
            Assert.False(Create(Context("missing")).CheckCredentials());
            Assert.Contains(Log, line => line.Contains("Not access allowed to remote reference 'missing'"));
        }

        [Fact]
        public void IsTag_FromRemoteReferencesOrFromPrefixAlone()
        {
            Git(_remote, "branch v1-fix main");
            Assert.True(Create(Context("v1")).IsTag());
            Assert.False(Create(Context("main")).IsTag());
            Assert.True(Create(Context("rel-9", prefixTag: "rel-")).IsTag());
            Assert.False(Create(Context("v1", prefixTag: "rel-")).IsTag());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetCode_ChecksOutBranchThenReplacesItWithTag(bool withGitCLI)
        {
            Assert.True(Create(Context("main", withGitCLI)).GetCode());
            Assert.Equal("second", File.ReadAllText(Path.Combine(Work, "a.txt")));

            Assert.True(Create(Context("v1", withGitCLI)).GetCode());
            Assert.Equal("first", File.ReadAllText(Path.Combine(Work, "a.txt")));
            Assert.DoesNotContain(Log, line => line.StartsWith("ERROR"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadCode_CommitsAddedChangedAndDeletedFilesAndPushes(bool withGitCLI)
        {
            var context = Context("main", withGitCLI);
            var versionControl = Create(context);
            Assert.True(versionControl.GetCode());
            File.WriteAllText(Path.Combine(Work, "a.txt"), "changed");
            File.WriteAllText(Path.Combine(Work, "b.txt"), "added");
            File.Delete(Path.Combine(Work, "gone.txt"));

            Assert.True(versionControl.UploadCode("upload"));

            using (var remote = new Repository(_remote))
            {
                Commit tip = remote.Branches["main"].Tip;
                Assert.Equal(tip.Sha, context.LastChangeSet.Sha);
                Assert.Equal("Uploader", tip.Author.Name);
                Assert.Equal(new[] { "a.txt", "b.txt" }, tip.Tree.Select(entry => entry.Name).OrderBy(name => name));
                Assert.Equal("changed", ((Blob)tip["a.txt"].Target).GetContentText());
            }

            string uploaded = RemoteTipSha();
            Assert.True(versionControl.UploadCode("nothing to commit"));
            Assert.Equal(uploaded, RemoteTipSha());
        }

        [Fact]
        public void UploadCode_FailsWhenTheRemoteRefusesTheBranch()
        {
            var versionControl = Create(Context("main"));
            Assert.True(versionControl.GetCode());
            File.WriteAllText(Path.Combine(_remote, "refs", "heads", "main.lock"), "");
            File.WriteAllText(Path.Combine(Work, "b.txt"), "added");

            Assert.False(versionControl.UploadCode("refused"));
        }

        [Fact]
        public void Checkout_NewLocalBranchTracksOriginSoTheNextRunPulls()
        {
            Git(Root, $"clone \"{_remote}\" \"{Work}\"");
            Git(Work, "checkout --detach");
            Git(Work, "branch -D main");
            var context = Context("main");
            context.RepoPath = Path.Combine(Work, ".git");
            var checkout = new GitCommandCheckout(new FileServices(), new BytesFormatService(), new GitHandlers(Log.Add, new BytesFormatService()), new TaskServices());

            using (var repo = new Repository(Work))
            {
                Assert.True(checkout.Execute(context, false, repo.Branches["origin/main"]));
            }
            Assert.True(checkout.Execute(context, false, null));

            Assert.Contains(Log, line => line.StartsWith("GIT Pull repository init"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateTag_AddsPrefixPushesAnnotatedTagAndRefusesExistingOne(bool withGitCLI)
        {
            var versionControl = Create(Context("main", withGitCLI, "rel-"));
            Assert.True(versionControl.GetCode());

            Assert.True(versionControl.CreateTag("1", "release one"));
            using (var remote = new Repository(_remote))
            {
                Tag tag = remote.Tags["rel-1"];
                Assert.True(tag.IsAnnotated);
                Assert.Equal("release one", tag.Annotation.Message.Trim());
                Assert.Equal(remote.Branches["main"].Tip.Sha, tag.PeeledTarget.Sha);
            }

            Assert.False(versionControl.CreateTag("rel-1"));
        }

        [Fact]
        public void GetLastCommit_AuthorDateWithLibraryAndShaWithGitCLI()
        {
            Assert.Equal("20240507", ((IGitVersionControl)Create(Context("main"))).GetLastCommit());
            Assert.Equal(RemoteTipSha(), ((IGitVersionControl)Create(Context("main", true))).GetLastCommit());
        }

        [Fact]
        public void Clear_RemovesWorkFolder()
        {
            Directory.CreateDirectory(Path.Combine(Work, "sub"));
            File.WriteAllText(Path.Combine(Work, "sub", "file.txt"), "x");

            Assert.True(Create(Context("main")).Clear());
            Assert.False(Directory.Exists(Work));
        }

        [Fact]
        public void Create_OtherTypeIsNotImplemented()
        {
            var context = Context("main");
            context.Type = (VersionControlType)2;
            Assert.Throws<NotImplementedException>(() => Create(context));
        }
    }
}
