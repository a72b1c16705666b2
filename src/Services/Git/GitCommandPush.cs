/*
 * Pushes a branch or tag from the local clone, either through the git command line or through
 * LibGit2Sharp, depending on WithGitCLI in the shared context. The command takes its inputs
 * positionally from the invoker and builds a refs/<type>/<name> refspec. It refuses to run when
 * the working target is itself a tag. Every failure, including that refusal, is rethrown as a
 * LibGit2SharpException carrying the remote URL, and the result is logged whether or not the push
 * succeeds.
 */
using System;
using System.Linq;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using LibGit2Sharp;


namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandPush : GitCommand
    {
        public GitCommandPush(
            IFileServices fileServices,
            IBytesFormatService bytesFormatService,
            IGitHandlers gitHandlers,
            ITaskServices taskServices,
            IGitCLIExecutor gitCLIExecutor):
            base(fileServices, bytesFormatService, gitHandlers, taskServices, gitCLIExecutor)
        {

        }
        protected override bool OnExecute(params object[] parameters)
        {
            // Parameters arrive as isTag, ref type ("heads" or "tags") and short name; these casts
            // sit outside the try, so a wrong count or type escapes unwrapped.
            bool isTag = (bool)parameters[0];
            string type = (string)parameters[1];
            string friendlyName = (string)parameters[2];

            bool deployStatus = false;
            string refSpec = "";

            try
            {
                // Type "heads" and name "main" give "refs/heads/main"; any other type matches
                // neither branch below, so nothing is pushed yet the result is true.
                refSpec = "refs/" + type + "/" + friendlyName;

                if (!isTag)
                {
                    _receiver.LogAction.Invoke("GIT Push repository init. UrlGit:'"
                                    + _receiver.SourceUrl + "', Path:'"
                                    + _receiver.SourcePath + "', RefSpec:'"
                                    + refSpec + "'");

                    if (_receiver.WithGitCLI)
                    {
                        // A name starting with '-' would be read by git as an option, and
                        // whitespace, control characters or quotes would split or alter the single
                        // command string.
                        if (!IsSafeRefName(friendlyName))
                        {
                            throw new LibGit2SharpException("Invalid reference name '" + friendlyName + "'.");
                        }

                        if(type == "heads")
                        {
                            _gitCLIExecutor.ExecuteGitCommand("push origin " + refSpec, _receiver);
                        }
                        else if(type == "tags")
                        {
                            // The local tag name is mapped explicitly onto the remote ref, e.g.
                            // "push origin v1.2:refs/tags/v1.2".
                            _gitCLIExecutor.ExecuteGitCommand("push origin " + friendlyName + ":" + refSpec, _receiver);
                        }
                    }
                    else
                    {
                        using (Repository repo = new Repository(_receiver.RepoPath))
                        {
                            var pushOptions = new PushOptions();
                            PushStatusError pushStatusError = null;

                            pushOptions.OnPushTransferProgress = _gitHandlers.PushTransferProgress;
                            // The handler only logs, and an exception must not cross LibGit2Sharp's
                            // callback, so the refusal is kept and thrown after the push.
                            pushOptions.OnPushStatusError = error => { _gitHandlers.PushStatusErrorEvent(error); pushStatusError = error; };
                            pushOptions.CredentialsProvider = _gitHandlers.GetCredentialsHandler(_receiver.Credentials);

                            if (type == "heads")
                            {
                                Branch targetBranch = repo.Branches[refSpec];
                                repo.Network.Push(targetBranch, pushOptions);
                            }
                            else if (type == "tags")
                            {
                                Remote remote = repo.Network.Remotes["origin"];
                                // Source and destination are the same refspec, so the tag keeps
                                // its name on origin.
                                repo.Network.Push(remote, refSpec, refSpec, pushOptions);
                            }

                            if (pushStatusError != null)
                            {
                                throw new LibGit2SharpException("The remote refused '" + pushStatusError.Reference + "': " + pushStatusError.Message);
                            }
                        }
                    }
                    deployStatus = true;
                }
                else
                {
                    throw new LibGit2SharpException("ERROR : GIT Error Push.  UrlGit:'" 
                                                           + _receiver.SourceUrl
                                                           + "', Error:'The target is a Tag. Commit Not allowed.', Target:'" 
                                                           + refSpec + "'");
                }

            }
            catch (Exception ex)
            {
                // The tag refusal and any refusal captured from the remote end up here too, so
                // callers see one exception type whose message nests the inner one.
                throw new LibGit2SharpException("ERROR : GIT Error Push. UrlGit:'" + _receiver.SourceUrl
                    + "', Error:" + ex.Message + ".");

            }
            finally
            {
                // Runs on failure as well, so a failed push still logs Result:False before the
                // exception leaves.
                _receiver.LogAction.Invoke(string.Format("GIT Push - Result:{0}.", deployStatus));
                _receiver.LogAction.Invoke("GIT Push repository end. UrlGit:'" + _receiver.SourceUrl
                                    + "', Path:'" + _receiver.SourcePath
                                    + "', RefSpec:'" + refSpec + "'.");
            }

            return deployStatus;
        }

        /// <summary>
        /// Null or empty passes; otherwise "v1.0" passes, while "-f" or "my tag" fail.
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
