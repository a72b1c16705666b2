/*
 * Stages the modified, untracked, missing and added files reported for the repository at RepoPath,
 * then commits them under the receiver's signature with the given message. The new commit is
 * recorded in the receiver's LastChangeSet. An empty commit counts as success and leaves the
 * change set as it was, while a tag target and any other failure end in a LibGit2SharpException.
 * The finally block writes the result and end lines whatever happens.
 */
using System;
using System.Linq;
using LibGit2Sharp;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandCommit : GitCommand
    {
        public GitCommandCommit(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices) : base(fileServices, bytesFormatService, gitHandlers, taskServices) { }

        protected override bool OnExecute(params object[] parameters)
        {
            // parameters must hold the tag flag followed by the commit message.
            var isTag = (bool)parameters[0];
            var commitMessage = (string)parameters[1];
            bool result = false;

            using (var repo = new Repository(_receiver.RepoPath))
            {
                Commit gitCommit = null;

                try
                {
                    if (!isTag)
                    {
                        var gitStatus = repo.RetrieveStatus();
                        // Each file becomes a (path, state) pair, and Union drops pairs that are
                        // equal by value, so a path repeats only when its state text differs
                        // between sets. Staging a missing path records its deletion in the index.
                        var stagedWithStatus = gitStatus.Modified.Select(mods => new Tuple<string, string>(mods.FilePath, mods.State.ToString()))
                            .Union(gitStatus.Untracked.Select(mods => new Tuple<string, string>(mods.FilePath, mods.State.ToString())))
                            .Union(gitStatus.Missing.Select(mods => new Tuple<string, string>(mods.FilePath, mods.State.ToString())))
                            .Union(gitStatus.Added.Select(mods => new Tuple<string, string>(mods.FilePath, mods.State.ToString())))
                            .ToList();

                        _receiver.LogAction("GIT Commit repository init. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");

                        if (stagedWithStatus != null && stagedWithStatus.Any())
                        {
                            _receiver.LogAction("GIT Stage repository init. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                            foreach (var fileStageFilter in stagedWithStatus)
                            {
                                _receiver.LogAction("GIT Stage - FilePath: '" + fileStageFilter.Item1 + "' [" + fileStageFilter.Item2.ToUpperInvariant() + "]");
                            }

                            // Only the paths are passed; the state strings serve just the log
                            // lines above.
                            Commands.Stage(repo, stagedWithStatus.Select(fileStageFilter => fileStageFilter.Item1));
                        }
                        else
                        {
                            _receiver.LogAction("GIT Stage - No file Stages. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                        }

                        _receiver.LogAction(string.Format("GIT Stage repository. '{0}' file/s Staged. UrlGit:'{1}', Path:'{2}', Target:'{3}'", stagedWithStatus?.Count ?? 0, _receiver.SourceUrl, _receiver.SourcePath, repo.Head.CanonicalName));

                        // The same signature is used as author and committer, timestamped with the
                        // current local time.
                        var signature = new Signature(new Identity(_receiver.SignatureUser, _receiver.SignatureEmail), DateTimeOffset.Now);
                        // The commit is attempted even when nothing was staged; LibGit2Sharp then
                        // raises EmptyCommitException if the tree matches the parent, which is
                        // handled below.
                        gitCommit = repo.Commit(commitMessage, signature, signature, new CommitOptions { PrettifyMessage = true });

                        // The author is the signature built above, so Author holds SignatureEmail.
                        _receiver.LastChangeSet = new CommitDto() { Sha = gitCommit.Sha, Author = gitCommit.Author?.Email, Message = gitCommit.MessageShort };
                        result = true;
                    }
                    else
                    {
                        // Caught by the general handler below and wrapped again, so the final
                        // message carries a second ERROR prefix.
                        throw new LibGit2SharpException("ERROR : GIT Error Commit.  UrlGit:'" + _receiver.SourceUrl + "', Error:'The target is a Tag. Commit Not allowed.', Target:'" + repo.Head.CanonicalName + "'");
                    }
                }
                catch (EmptyCommitException empty)
                {
                    // Nothing to commit is treated as success; LastChangeSet keeps its previous
                    // value.
                    _receiver.LogAction("GIT Commit - " + empty.Message + ".");
                    result = true;
                }
                catch (Exception ex2)
                {
                    // Any other failure, including the tag refusal, is rethrown with only its
                    // message kept.
                    throw new LibGit2SharpException("ERROR : GIT Error Commit. UrlGit:'" + _receiver.SourceUrl + "', Error:" + ex2.Message + ".");
                }
                finally
                {
                    _receiver.LogAction(string.Format("GIT Commit - Result:{0}", result));
                    // gitCommit stays null when no commit was made, so the Sha part of this line
                    // is empty in that case.
                    _receiver.LogAction("GIT Commit repository end. Commit:'" + gitCommit?.Id.Sha + "' UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                }
            }

            return result;
        }
    }
}
