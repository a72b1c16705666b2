/*
 * Brings the repository at the receiver's RepoPath onto the target branch. It receives a flag
 * saying whether the target is a tag, and a reference branch whose tip seeds a new local branch. A
 * missing local branch is created and force-checked out; an existing one is pulled when it is
 * already HEAD and tracking, and is force-checked out otherwise. Both helpers refuse tags by
 * throwing, and on every path that completes, the branch's upstream is set afterwards.
 */
using LibGit2Sharp;
using System;
using System.Linq;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandCheckout : GitCommand
    {
        /// <summary>
        /// Set at the start of OnExecute and read by Checkout and Pull, so two executions
        /// overlapping on one instance would share it.
        /// </summary>
        private bool _isTag;
        public GitCommandCheckout(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices) : base(fileServices, bytesFormatService, gitHandlers, taskServices) { }

        protected override bool OnExecute(params object[] parameters)
        {
            // parameters must hold a bool followed by a Branch; a shorter array or other types
            // throw on these casts before the repository is opened.
            _isTag = (bool)parameters[0];
            // Only its Tip is read, and only when no local branch with the target's name exists.
            Branch refBranch = (Branch)parameters[1];

            using (var repo = new Repository(_receiver.RepoPath))
            {
                Branch localBranch = null;
                // Matches on FriendlyName, the short branch name, which is also the name the
                // branch is created under below.
                var localExists = repo.Branches.Any(x => x.FriendlyName == _receiver.Target);

                //Si no localExists, crear local branch respecto remota.
                if (!localExists)
                {
                    localBranch = repo.CreateBranch(_receiver.Target, refBranch.Tip);

                    // Confirms that CreateBranch gave back the branch just asked for before it is
                    // checked out.
                    if (localBranch == null || localBranch.FriendlyName != _receiver.Target)
                    {
                        throw new LibGit2SharpException("ERROR : GIT Error Clone. UrlGit:'" + _receiver.SourceUrl + "', Error: Create localBranch " + _receiver.Target + " not found or incorrect.");
                    }

                    Checkout(repo, localBranch);
                }
                else
                {
                    localBranch = repo.Branches[_receiver.Target];

                    //Si existe localBranch y HEAD
                    if (localBranch.CanonicalName == repo.Head.CanonicalName && repo.Head.IsTracking)
                    {
                        Pull(repo);
                    }
                    else //Else > Hard Checkout Clean
                    {
                        Checkout(repo, localBranch);
                    }
                }

                // This runs on every path, so the branch always ends tracking its namesake on
                // "origin".
                repo.Branches.Update(localBranch, b => b.Remote = "origin", b => b.UpstreamBranch = localBranch.CanonicalName);
            }

            return true;
        }

        /// <summary>
        /// Uses Force mode, which makes the working tree match the branch and discards local
        /// changes that stand in the way.
        /// </summary>
        private void Checkout(Repository repo, Branch localBranch)
        {
            try
            {
                if (!_isTag)
                {
                    _receiver.LogAction("GIT Checkout repository init. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                    // Commands.Checkout returns the checked-out branch; the end line is logged
                    // only when it is non-null.
                    var result = Commands.Checkout(repo, localBranch, new CheckoutOptions { OnCheckoutProgress = _gitHandlers.CheckoutProgress, CheckoutModifiers = CheckoutModifiers.Force });
                    if (result != null)
                    {
                        _receiver.LogAction("GIT Checkout repository end. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                    }
                }
                else
                {
                    // For a tag, nothing is checked out; this throw is caught just below and
                    // wrapped again.
                    throw new LibGit2SharpException("ERROR : GIT Error Checkout.  UrlGit:'" + _receiver.SourceUrl + "', Error:'The target is a Tag. Commit Not allowed.', Target:'" + repo.Head.CanonicalName + "'");
                }
            }
            catch (LibGit2SharpException ex2)
            {
                // Only the inner message is kept, so the caller sees one combined message prefixed
                // with the URL.
                throw new LibGit2SharpException("ERROR : GIT Error Checkout. UrlGit:'" + _receiver.SourceUrl + "', Error:" + ex2.Message + ".");
            }
        }

        private void Pull(Repository repo)
        {
            try
            {
                if (!_isTag)
                {
                    // This signature stamps any merge commit the pull creates, using the current
                    // local time.
                    var mySignature = new Signature(new Identity(_receiver.SignatureUser, _receiver.SignatureEmail), DateTimeOffset.Now);

                    _receiver.LogAction("GIT Pull repository init. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'");
                    MergeResult result = Commands.Pull(repo, mySignature, new PullOptions
                    {
                        MergeOptions = new MergeOptions
                        {
                            OnCheckoutProgress = _gitHandlers.CheckoutProgress
                        },
                        FetchOptions = new FetchOptions
                        {
                                RepositoryOperationStarting = _gitHandlers.RepositoryOperationStartingEvent,
                                RepositoryOperationCompleted = _gitHandlers.RepositoryOperationCompletedEvent,
                                OnTransferProgress = _gitHandlers.TransferProgress,
                                CredentialsProvider = _gitHandlers.GetCredentialsHandler(_receiver.Credentials)
                        }
                    });

                    // A conflicted merge is reported as an error; the catch below prefixes it with
                    // the URL.
                    if (result.Status == MergeStatus.Conflicts)
                    {
                        throw new LibGit2SharpException("There are conflicts.");
                    }
                }
                else
                {
                    throw new LibGit2SharpException("ERROR : GIT Error Pull.  UrlGit:'" + _receiver.SourceUrl + "', Error:'The target is a Tag. Commit Not allowed.', Target:'" + repo.Head.CanonicalName + "'");
                }
            }
            catch (LibGit2SharpException ex)
            {
                throw new LibGit2SharpException("ERROR : GIT Error Pull. UrlGit:'" + _receiver.SourceUrl + "', Error:" + ex.Message + ".");
            }
            finally
            {
                // Logged even when the pull throws, so the end line appears before the exception
                // reaches the caller.
                _receiver.LogAction("GIT Pull repository end. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + _receiver.SourcePath + "', Target:'" + repo.Head.CanonicalName + "'.");
            }
        }
    }
}
