/*
 * Carries out high-level git operations by loading a new command object into the shared invoker
 * and running it against the invoker's context, which each public method first copies into
 * _receiver. The context must already be set on the invoker. GetCode clones, checks that the
 * target exists as a remote branch or a tag, and then checks out branches only. UploadCode commits
 * then pushes, and CreateTag tags then pushes. The tag flag passed to checkout, commit, tag and
 * push comes from the latest IsTag call, so IsTag or GetCode should run before the others.
 */
using LibGit2Sharp;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using Bralavia.SourceVersionControl.Services.Git;

namespace Bralavia.SourceVersionControl
{
    internal class VersionControlGit: IVersionControl
    {
        #region " Members "

        private readonly IGitHandlers _gitHandlers;
        private readonly IFileServices _fileServices;
        private readonly IBytesFormatService _bytesFormatService;
        private readonly IGitCommandInvoker _gitCommandInvoker;
        /// <summary>
        /// Result of the latest IsTag call; it stays false until IsTag runs and is passed as the
        /// first parameter to checkout, commit, tag and push.
        /// </summary>
        private bool _isTag = false;
        /// <summary>
        /// Copy of the invoker's context, refreshed at the start of each public method.
        /// </summary>
        public VersionControlContextDto _receiver;

        #endregion

        public VersionControlGit(IGitCommandInvoker gitCommandInvoker, IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers)
        {
            _gitCommandInvoker = gitCommandInvoker;
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _gitHandlers = gitHandlers;
        }

        #region " Public Functions "
        public bool CheckCredentials()
        {
            _receiver = _gitCommandInvoker.Context;
            _gitCommandInvoker.SetCommand(new GitCommandCheckCredentials(_fileServices, _bytesFormatService, _gitHandlers));
            return _gitCommandInvoker.ExecuteCommand();
        }

        public bool IsTag()
        {
            _receiver = _gitCommandInvoker.Context;
            _gitCommandInvoker.SetCommand(new GitCommandIsTag(_fileServices, _bytesFormatService, _gitHandlers));
            _isTag = _gitCommandInvoker.ExecuteCommand();

            return _isTag;
        }

        public bool GetCode()
        {
            //Clone or pull
            _receiver = _gitCommandInvoker.Context;
            _gitCommandInvoker.SetCommand(new GitCommandClone(_fileServices, _bytesFormatService, _gitHandlers));
            // The boolean result of the clone step is discarded, so a false return does not stop
            // the method.
            _gitCommandInvoker.ExecuteCommand();

            //Checkout
            var branchCommit = "";
            Branch branch = null;
            using (var repo = new Repository(_receiver.RepoPath))
            {
                _receiver.LogAction("GIT Update repository init. Target:'" + _receiver.Target + "'.");

                //Tag or Branch ???
                branchCommit = "origin/" + _receiver.Target;
                branch = repo.Branches["origin/" + _receiver.Target];
                // Example: Target 'main' must match the remote branch 'origin/main'; if it does
                // not, a tag named 'main' must exist, or the method throws.
                if (branch == null || branch.FriendlyName != branchCommit)
                {
                    if (repo.Tags[_receiver.Target] == null)
                    {
                        throw new LibGit2SharpException("ERROR : GIT Error Clone. UrlGit:'" + _receiver.SourceUrl + "', Error: Branch " + branchCommit + " or tag '" + _receiver.Target + "' not found or incorrect.");
                    }
                }
            }

            //Checkout tag or branch ?
            var isOk = true;
            // IsTag runs again here and refreshes _isTag and _receiver; only branches are checked
            // out, using the branch found above, and tags are not.
            if (!IsTag()) //Si es branch, hacemos el checkout
            {
                _gitCommandInvoker.SetCommand(new GitCommandCheckout(_fileServices, _bytesFormatService, _gitHandlers));
                isOk = _gitCommandInvoker.ExecuteCommand(_isTag, branch);
            }

            _receiver.LogAction("GIT Update repository end. Target:'" + _receiver.Target + "'.");

            return isOk;
        }

        public bool UploadCode(string message)
        {
            _receiver = _gitCommandInvoker.Context;

            //Commit
            _gitCommandInvoker.SetCommand(new GitCommandCommit(_fileServices, _bytesFormatService, _gitHandlers));
            var isOk = _gitCommandInvoker.ExecuteCommand(_isTag, message);

            if (isOk)
            {
                //Push
                _gitCommandInvoker.SetCommand(new GitCommandPush(_fileServices, _bytesFormatService, _gitHandlers));
                // Push runs only after a successful commit and receives the 'heads' kind and the
                // Target name alongside the tag flag.
                isOk = _gitCommandInvoker.ExecuteCommand(_isTag, "heads", _receiver.Target);
            }

            return isOk;
        }

        public bool CreateTag(string nameTag)
        {
            _receiver = _gitCommandInvoker.Context;

            //Tag
            _gitCommandInvoker.SetCommand(new GitCommandTag(_fileServices, _bytesFormatService, _gitHandlers));
            var isOk = _gitCommandInvoker.ExecuteCommand(_isTag, nameTag);

            if (isOk)
            {
                //Push
                _gitCommandInvoker.SetCommand(new GitCommandPush(_fileServices, _bytesFormatService, _gitHandlers));
                // Uses the same push command as UploadCode, but with the 'tags' kind and the new
                // tag name.
                isOk = _gitCommandInvoker.ExecuteCommand(_isTag, "tags", nameTag);
            }

            return isOk;
        }
        #endregion
    }
}
