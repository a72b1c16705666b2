/*
 * Asks the remote, through the credentials handler, which reference matches the target, and
 * returns true only when that reference is a tag. No local repository is opened. The result is
 * worked out and logged in the finally block, so the log lines appear even when listing fails.
 */
using LibGit2Sharp;
using System;
using System.Linq;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandIsTag : GitCommand
    {
        public GitCommandIsTag(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices) : base(fileServices, bytesFormatService, gitHandlers, taskServices) { }
       
        protected override bool OnExecute(params object[] parameters)
        {
            Reference refNameResult = null;
            bool result = false;

            try
            {
                _receiver.LogAction("GIT IsTag init. UrlGit:'" + _receiver.SourceUrl + "',  Target:'" + _receiver.Target + "'.");
                // Failing credentials or an unreachable URL throw here; the catch below wraps them
                // with the full inner exception text.
                var listOfRemoteReferences = Repository.ListRemoteReferences(_receiver.SourceUrl, _gitHandlers.GetCredentialsHandler(_receiver.Credentials));

                if (listOfRemoteReferences != null)
                {
                    // The first reference named exactly as the target decides. A branch listed
                    // before a tag with the same name gives false.
                    refNameResult = listOfRemoteReferences.FirstOrDefault(reference => reference.CanonicalName == "refs/heads/" + _receiver.Target ||
                                                                    reference.CanonicalName == "refs/tags/" + _receiver.Target);

                }
            }
            catch (LibGit2SharpException ex)
            {
                throw new LibGit2SharpException(string.Format("GIT IsTag - Error: {0}", ex));
            }
            finally
            {
                // No match, a null listing or a failed listing all leave refNameResult null and
                // give false; after a failure this value is only logged, because the exception
                // still propagates. IsTag is true for references named under refs/tags/.
                result = refNameResult?.IsTag ?? false;
                _receiver.LogAction(string.Format("GIT IsTag - Result:{0}.", result));
                _receiver.LogAction("GIT IsTag end. UrlGit:'" + _receiver.SourceUrl + "',  Target:'" + _receiver.Target + "'.");
            }

            return result;
        }
    }
}
