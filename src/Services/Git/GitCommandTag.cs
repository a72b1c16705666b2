/*
 * Creates an annotated tag on the clone's current HEAD, signed with the context's user, email and
 * the current time, and records the tagged commit in the shared context's LastChangeSet. It
 * refuses to run when the working target is itself a tag. A clash with an existing tag name is
 * logged rather than thrown, and other LibGit2Sharp errors are rethrown with the tag name added.
 * The result is true only when the tag was applied, and CreateTag pushes only on true.
 */
using System;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using LibGit2Sharp;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandTag : GitCommand
    {
        public GitCommandTag(
            IFileServices fileServices,
            IBytesFormatService bytesFormatService,
            IGitHandlers gitHandlers,
            ITaskServices taskServices) :
            base(fileServices, bytesFormatService, gitHandlers, taskServices)
        {

        }
        protected override bool OnExecute(params object[] parameters)
        {
            // Parameters arrive as isTag, tag name and an optional message; any third parameter,
            // even an empty string, replaces the default "Add tag '<name>'" message.
            bool isTag = (bool)parameters[0];
            string nameTag = (string)parameters[1];
            string messageTag = "Add tag '" + nameTag + "'";

            if (parameters.Length > 2)
            {
                messageTag = (string)parameters[2];
            }

            bool deployStatus = false;

            // Opened before the try, so a failure to open RepoPath leaves unwrapped and without
            // the closing log lines.
            using (Repository repo = new Repository(_receiver.RepoPath))
            {
                try
                {
                    if (!isTag)
                    {
                        _receiver.LogAction.Invoke("GIT Tag init. UrlGit:'"
                                        + _receiver.SourceUrl + "', Path:'"
                                        + _receiver.SourcePath + "', Target:'"
                                        + repo.Head.CanonicalName + "', TagName: '"
                                        + nameTag + "'");

                        // Create the tagger's signature
                        Signature author = new Signature(
                                new Identity(_receiver.SignatureUser, _receiver.SignatureEmail), DateTimeOffset.Now);

                        Tag appliedTag = repo.ApplyTag(nameTag, author, messageTag);

                        if (appliedTag == null)
                        {
                            _receiver.LogAction.Invoke("GIT Tag - Error apply Tag. Path:'"
                                    + _receiver.SourcePath + "', Target:'"
                                    + repo.Head.CanonicalName + "', Tag: '"
                                    + nameTag + "'.");
                        }
                        else
                        {
                            // The cast gives null when the target is not a commit; LastChangeSet
                            // then keeps its previous value while the result is still true.
                            Commit commit = appliedTag.Target as Commit;
                            if (commit != null)
                            {
                                _receiver.LastChangeSet = new CommitDto()
                                {
                                    Sha = commit.Sha,
                                    Author = commit.Author?.Email,
                                    Message = commit.MessageShort
                                };
                            }

                            deployStatus = true;
                        }
                    }
                    else
                    {
                        throw new LibGit2SharpException("ERROR : GIT Error Tag.  UrlGit:'"
                                                       + _receiver.SourceUrl
                                                       + "', Error:'The target is a Tag. Tag not allowed.', Target:'"
                                                       + repo.Head.CanonicalName + "'");
                    }

                }
                catch (NameConflictException nameConflictEx)
                {
                    // NameConflictException derives from LibGit2SharpException, so it must be
                    // caught first; the existing tag is only logged, the result stays false and no
                    // push follows.
                    _receiver.LogAction.Invoke("GIT Tag - '" + nameConflictEx.Message + "'. Tag: '" + nameTag + "'.");
                }
                catch (LibGit2SharpException e)
                {
                    // The refusal for a tag target is caught here too and rewrapped with the tag
                    // name.
                    throw new LibGit2SharpException("ERROR : GIT Tag. TagName: '" + nameTag + "', Error:" + e.Message + ".");
                }
                finally
                {
                    _receiver.LogAction.Invoke(string.Format("GIT Tag - Result:{0}.", deployStatus));
                    _receiver.LogAction.Invoke("GIT Tag end. UrlGit:'"
                            + _receiver.SourceUrl + "', Path:'"
                            + _receiver.SourcePath + "', Target:'"
                            + repo.Head.CanonicalName + "', TagName: '"
                            + nameTag + "'");
                }
            }

            return deployStatus;
        }
    }
}
