/*
 * Tests whether the receiver's credentials can see the target on the remote. It lists the remote's
 * references through a credentials handler built from those credentials and never opens a local
 * repository. Failure raises a LibGit2SharpException that names the URL and user, and the finally
 * block logs both outcomes.
 */
using LibGit2Sharp;
using System;
using System.Linq;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandCheckCredentials : GitCommand
    {
        public GitCommandCheckCredentials(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices) : base(fileServices, bytesFormatService, gitHandlers, taskServices) { }

        /// <summary>
        /// Returns true only when some remote reference is named refs/heads/ or refs/tags/ followed
        /// by the target. A missing reference throws. A null listing returns false.
        /// </summary>
        protected override bool OnExecute(params object[] parameters)
        {
            bool result = false;

            try
            {
                _receiver.LogAction("GIT CheckCredentials repository init. UrlGit:'" + _receiver.SourceUrl + "',  Target:'" + _receiver.Target + "'.");
                // References are listed straight from the URL, so a wrong password or an
                // unreachable host fails here and lands in the catch below.
                var listOfRemoteReferences = Repository.ListRemoteReferences(_receiver.SourceUrl, _gitHandlers.GetCredentialsHandler(_receiver.Credentials));

                if (listOfRemoteReferences != null)
                {
                    var refCheckout = listOfRemoteReferences.Any(reference => reference.CanonicalName == "refs/heads/" + _receiver.Target ||
                                                                                reference.CanonicalName == "refs/tags/" + _receiver.Target);

                    if (!refCheckout)
                    {
                        // This is itself a LibGit2SharpException, so the catch below wraps it
                        // again; the caller only ever sees the outer message with the URL and user
                        // name.
                        throw new LibGit2SharpException("GIT CheckCredentials - Error: Not access allowed to remote reference '" + _receiver.Target + "' (branch or tag).");
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch (LibGit2SharpException ex)
            {
                throw new LibGit2SharpException(string.Format("GIT CheckCredentials - Error: Not access allowed to '{0}' with user '{1}'. Exception: {2}", _receiver.SourceUrl, _receiver.Credentials.UserName, ex));
            }
            finally
            {
                // Runs on success and on failure; when an exception escapes, result is still false
                // here, so the log shows False before the exception propagates.
                _receiver.LogAction(string.Format("GIT CheckCredentials - Result: {0}.", result));
                _receiver.LogAction("GIT CheckCredentials repository end. UrlGit:'" + _receiver.SourceUrl + "',  Target:'" + _receiver.Target + "'.");
            }

            return result;
        }
    }
}
