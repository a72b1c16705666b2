/*
 * Runs a Git checkout, commit, tag and cleanup cycle by placing one command object at a time into
 * the shared invoker and executing it with positional parameters. Each public method first reloads
 * _receiver from the invoker's context, so settings changed between calls are picked up. IsTag
 * decides whether the target is a tag and keeps the answer in _isTag, which UploadCode and
 * CreateTag reuse without recomputing it. GetCode or IsTag must therefore run first for that flag
 * to match the target. The clone and push commands share one GitCLIExecutor.
 */
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using System;
using System.Collections.Generic;
using System.Linq;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    internal class VersionControlGit : IGitVersionControl, IVersionControl
    {

        private readonly IGitHandlers _gitHandlers;
        private readonly ITaskServices _taskServices;
        private readonly IFileServices _fileServices;
        private readonly IBytesFormatService _bytesFormatService;
        private readonly ICommandInvoker _gitCommandInvoker;
        private readonly IGitCLIExecutor _gitCLIExecutor;
        /// <summary>
        /// Stays false until IsTag runs; GetCode and GetLastCommit refresh it, while UploadCode and
        /// CreateTag only read it.
        /// </summary>
        private bool _isTag;

        public VersionControlContextDto _receiver;
        public string Workspace { get; set; }

        public VersionControlGit(ICommandInvoker gitCommandInvoker,
            IFileServices fileServices, IBytesFormatService bytesFormatService,
            IGitHandlers gitHandlers, ITaskServices taskServices)
        {
            _gitCommandInvoker = gitCommandInvoker;
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _gitHandlers = gitHandlers;
            _taskServices = taskServices;
            // Created here rather than injected, and passed only to the clone and push commands.
            _gitCLIExecutor = new GitCLIExecutor();
        }

        public bool CheckCredentials()
        {
            _receiver = _gitCommandInvoker.Context;

            _gitCommandInvoker.SetCommand(new GitCommandCheckCredentials(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices));

            return _gitCommandInvoker.ExecuteCommand();
        }

        public bool IsTag()
        {
            _receiver = _gitCommandInvoker.Context;

            // With a prefix set, the check is only a string test: prefix "rel-" and Target
            // "rel-1.0" give true, a null Target gives false, and the repository is not consulted.
            if (!string.IsNullOrEmpty(_receiver.PrefixTag))
            {
                _isTag = _receiver.Target?.StartsWith(_receiver.PrefixTag) ?? false;
            }
            else
            {
                _gitCommandInvoker.SetCommand(new GitCommandIsTag(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices));

                _isTag = _gitCommandInvoker.ExecuteCommand();
            }
            return _isTag;
        }
        public bool GetCode()
        {
            _receiver = _gitCommandInvoker.Context;

            bool deployStatus = false;

            IsTag();

            _gitCommandInvoker.SetCommand(new GitCommandClone(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices, _gitCLIExecutor));

            deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag);

            _receiver.LogAction(string.Format("GIT Clone result: [{0}].", deployStatus));

            if (deployStatus)
            {
                Branch trackedBranch = null;

                _receiver.LogAction("GIT Clone new Repository: [RepoPath:" + _receiver.RepoPath + "].");

                using (Repository repo = new Repository(_receiver.RepoPath))
                {
                    _receiver.LogAction("GIT Update repository init. Target:'"
                                                   + _receiver.Target + "'.");
                    // Matches branches by exact FriendlyName; when none matches, a branch target
                    // throws, while a tag target falls through to the tag lookup.
                    trackedBranch = repo.Branches.FirstOrDefault(x => x.FriendlyName == _receiver.Target);

                    _receiver.LogAction("GIT Clone trackedBranch: [FriendlyName:'" + trackedBranch?.FriendlyName + "'].");

                    if (trackedBranch == null)
                    {
                        if (!_isTag)
                        {
                            throw new LibGit2SharpException("ERROR : GIT Error Clone. UrlGit:'" + _receiver.SourceUrl
                                + "', Error: No exist branch '" + _receiver?.Target + "'.");
                        }
                        else
                        {
                            // A tag target must exist as a tag in the fresh clone, or the method
                            // fails with an exception instead of returning false.
                            Tag tag = repo.Tags.FirstOrDefault(x => x.FriendlyName == _receiver.Target);

                            if (tag == null)
                                throw new LibGit2SharpException("ERROR : GIT Error Clone. UrlGit:'" + _receiver.SourceUrl
                                + "', Error: No exsits tag '" + _receiver.Target + "'.");
                        }
                    }
                }

                // Only branch targets are checked out, with the branch found above passed to the
                // checkout command; for a tag, the clone result stands as the outcome.
                if (!_isTag)
                {
                    _gitCommandInvoker.SetCommand(new GitCommandCheckout(_fileServices, _bytesFormatService,
                        _gitHandlers, _taskServices));

                    deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag, trackedBranch);
                }

                _receiver.LogAction("GIT Update repository end. Target:'" + _receiver.Target + "'.");
            }

            return deployStatus;
        }
        public bool UploadCode(string message)
        {
            _receiver = _gitCommandInvoker.Context;

            _gitCommandInvoker.SetCommand(new GitCommandCommit(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices));

            // The commit uses the stored tag flag; the push to refs/heads/<Target> follows only
            // when the commit reports success.
            bool deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag, message);

            if(deployStatus)
            {
                _gitCommandInvoker.SetCommand(new GitCommandPush(_fileServices, _bytesFormatService,
                    _gitHandlers, _taskServices, _gitCLIExecutor));

                deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag, "heads", _receiver.Target);
            }

            return deployStatus;
        }
        public bool CreateTag(string nameTag, string messageTag = "")
        {
            _receiver = _gitCommandInvoker.Context;

            if (!string.IsNullOrEmpty(_receiver.PrefixTag))
            {
                // With prefix "rel-", "1.0" becomes "rel-1.0" and "rel-1.0" stays unchanged, so
                // the tag name also passes the prefix test in IsTag.
                nameTag = nameTag.StartsWith(_receiver.PrefixTag) ? nameTag : _receiver.PrefixTag + nameTag;
            }

            _gitCommandInvoker.SetCommand(new GitCommandTag(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices));

            // messageTag is always passed, so its empty default reaches GitCommandTag and replaces
            // that command's default message.
            bool deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag, nameTag, messageTag);

            if(deployStatus)
            {
                _gitCommandInvoker.SetCommand(new GitCommandPush(_fileServices, _bytesFormatService,
                    _gitHandlers, _taskServices, _gitCLIExecutor));

                // Pushed only after the tag was created; a name clash leaves deployStatus false
                // and skips the push.
                deployStatus = _gitCommandInvoker.ExecuteCommand(_isTag, "tags", nameTag);
            }
            return deployStatus;
        }

        public bool Clear()
        {
            _receiver = _gitCommandInvoker.Context;

            bool deployStatus = false;
            try
            {
                _receiver.LogAction.Invoke("GIT Clear init. Server:'" + _receiver.SourceUrl
                                                + "', Path:'" + _receiver.SourcePath
                                                + "', Target:'" + _receiver.Target + "'");

                // Removes the whole SourcePath; any failure is wrapped and rethrown after the
                // finally block logs Result: False.
                _fileServices.DeletePath(_receiver.SourcePath);

                deployStatus = true;
            }
            catch (Exception e)
            {
                throw new LibGit2SharpException(string.Format("TFS Workspace.Delete - Exception: {0}", e));
            }
            finally
            {
                _receiver.LogAction(string.Format("GIT Clear - Result: {0}.", deployStatus));

                _receiver.LogAction("GIT Clear end. Server:'" + _receiver.SourceUrl
                                                + "', Path:'" + _receiver.SourcePath
                                                + "', Target:'" + _receiver.Target + "'");
            }
            return deployStatus;
        }

        public string GetLastCommit()
        {
            _receiver = _gitCommandInvoker.Context;

            string lastCommit = string.Empty;

            IsTag();

            _gitCommandInvoker.SetCommand(new GitCommandClone(_fileServices, _bytesFormatService,
                _gitHandlers, _taskServices, _gitCLIExecutor));

            // Nothing is read unless the clone succeeds; otherwise the empty string is returned.
            if (_gitCommandInvoker.ExecuteCommand(_isTag))
            {
                if (_receiver.WithGitCLI)
                {
                    // Target goes into a command string, so it must pass the same name checks used
                    // before pushing; an empty Target passes and the log then reads HEAD.
                    if (!IsSafeRefName(_receiver.Target))
                    {
                        throw new LibGit2SharpException("Invalid target '" + _receiver.Target + "'.");
                    }

                    // Target "main" gives "log -1 --format=%H main", which prints the full hash of
                    // the newest commit; Trim removes the trailing newline.
                    string command = "log -1 --format=%H " + _receiver.Target;
                    lastCommit = _gitCLIExecutor.ExecuteGitCommand(command, _receiver)?.Trim();
                }
                else
                {
                    Branch trackedBranch = null;

                    using (Repository repo = new Repository(_receiver.RepoPath))
                    {
                        _receiver.LogAction("GIT get Last commit init. Target:'"
                                                    + _receiver.Target + "'.");

                        trackedBranch = repo.Branches.FirstOrDefault(x => x.FriendlyName == _receiver.Target);

                        if (trackedBranch != null)
                        {
                            // This path returns the tip commit's author date as eight digits
                            // (year, month, day), not a hash; the result stays empty when no
                            // branch matches Target.
                            lastCommit = trackedBranch.Commits.First().Author.When.ToString("yyyyMMdd");
                        }
                    }
                }
                _receiver.LogAction("GIT get Last commit init. Last Commit:'" + lastCommit + "'.");
            }

            return lastCommit;
        }

        /// <summary>
        /// Same rule as in GitCommandPush: null or empty passes; a leading '-' or any whitespace,
        /// control character or quote fails.
        /// </summary>
        private static bool IsSafeRefName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            if (name.StartsWith("-"))
            {
                return false;
            }

            return !name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '"' || c == '\'');
        }

    }
}
