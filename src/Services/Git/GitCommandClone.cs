/*
 * Clones the remote at SourceUrl into SourcePath after checking that both are given. It uses
 * either the git command-line tool or LibGit2Sharp, depending on the receiver. When RepoPath
 * already exists, SourcePath is deleted first. For a tag, the clone is followed by a forced
 * checkout of refs/tags/<target>, and the run succeeds only if the final path opens as a valid
 * repository. Errors during cloning are rethrown as a plain Exception carrying only the inner
 * message.
 */
using LibGit2Sharp;
using System;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public class GitCommandClone : GitCommand
    {
        private const int _timeoutSecondsGitClone = 300;
        
        public GitCommandClone(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices, IGitCLIExecutor gitCLIExecutor) : base(fileServices, bytesFormatService, gitHandlers, taskServices, gitCLIExecutor) { }
       

        protected override bool OnExecute(params object[] parameters)
        {
            // This single parameter says whether Target names a tag; it decides the branch passed
            // to LibGit2Sharp and whether a tag checkout follows.
            var isTag = (bool)parameters[0];

            if (!string.IsNullOrEmpty(_receiver.SourceUrl))
            {
                if (!string.IsNullOrEmpty(_receiver.SourcePath))
                {
                    // SourcePath is created up front, but an existing RepoPath below leads to
                    // SourcePath itself being deleted.
                    if (!_fileServices.Exists(_receiver.SourcePath))
                    {
                        _fileServices.CreateDirectory(_receiver.SourcePath);
                    }

                    // Starts as RepoPath and is later replaced by the cloned path, which the tag
                    // checkout and the validity check both open.
                    var result = _receiver.RepoPath;

                    // Delete directory Git if Exists
                    if (_fileServices.Exists(result))
                    {
                        _receiver.LogAction("GIT Clone init delete path. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                        // Deletes SourcePath, not only RepoPath, so any other content under
                        // SourcePath is removed as well.
                        _fileServices.DeletePath(_receiver.SourcePath);
                        _receiver.LogAction("GIT Clone end delete path. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                    }

                    // Create directory Git if notExists
                    if (!_fileServices.Exists(result))
                    {
                        try
                        {
                            _receiver.LogAction("GIT Clone repository init. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                            _receiver.LogAction("GIT Clone - Getting code... [" + result + "]");
                            if (_receiver.WithGitCLI)
                            {
                                // A shallow, single-commit clone of Target, which git accepts as
                                // either a branch or a tag name. The doubled braces leave a
                                // literal {url} token in the command string instead of the URL,
                                // and the receiver is passed alongside. Target and SourcePath go
                                // through QuoteArgument.
                                _gitCLIExecutor.ExecuteGitCommand($@"clone --depth 1 --branch {QuoteArgument(_receiver.Target)} {{url}} {QuoteArgument(_receiver.SourcePath)} --verbose", _receiver);
                                // After a command-line clone, the repository is taken to be
                                // SourcePath itself.
                                result = _receiver.SourcePath;
                            }
                            else
                            {
                                // Repository.Clone returns the path of the new repository, which
                                // replaces result. For a tag, BranchName is null, so the remote's
                                // default branch is checked out first and the tag checkout below
                                // moves off it.
                                result = Repository.Clone(_receiver.SourceUrl, _receiver.SourcePath, new CloneOptions
                                {
                                    BranchName = isTag ? null : _receiver.Target,
                                        FetchOptions =
                                        {
                                            RepositoryOperationStarting = _gitHandlers.RepositoryOperationStartingEvent,
                                            RepositoryOperationCompleted = _gitHandlers.RepositoryOperationCompletedEvent,
                                            OnTransferProgress = _gitHandlers.TransferProgress,
                                            CredentialsProvider = _gitHandlers.GetCredentialsHandler(_receiver.Credentials),
                                        },
                                        OnCheckoutProgress = _gitHandlers.CheckoutProgress,
                                });
                            }

                            // Checkout to Tag
                            if (isTag)
                            {
                                // Full ref name. On the command-line path the clone already sits
                                // on the tag, and this checkout runs anyway.
                                var refName = "refs/tags/" + _receiver.Target;

                                _receiver.LogAction("GIT Clone checkout tag init. Tag: '" + refName + "', UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                                using (var repo = new Repository(result))
                                {
                                    // A missing tag gives null here and ends in the
                                    // ArgumentException below, which the outer catch turns into a
                                    // plain Exception.
                                    if (repo.Tags[refName] != null)
                                    {
                                        // Checking out a tag ref rather than a branch leaves HEAD
                                        // detached at the tag's commit; Force overwrites
                                        // working-tree differences.
                                        Commands.Checkout(repo, refName, new CheckoutOptions
                                        {
                                            OnCheckoutProgress = _gitHandlers.CheckoutProgress,
                                            CheckoutModifiers = CheckoutModifiers.Force
                                        });
                                    }
                                    else
                                    {
                                        throw new ArgumentException("ERROR : GIT Clone checkout tag . Error: Not exist tag. Tag: '" + refName + "'");
                                    }
                                }

                                _receiver.LogAction("GIT Clone checkout tag end. Tag: '" + refName + "', UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                            }

                            _receiver.LogAction("GIT Clone repository end. UrlGit:'" + _receiver.SourceUrl + "', Path:'" + result + "'.");
                        }
                        catch (Exception ex)
                        {
                            // Wraps every failure, including the missing-tag ArgumentException,
                            // and keeps only the inner message.
                            throw new Exception("ERROR : GIT Error Clone. UrlGit:'" + _receiver.SourceUrl + "', Error:" + ex.Message);
                        }
                    }

                    // Check if a valid GIT repository in directory
                    if (!Repository.IsValid(result))
                    {
                        // Reached when result does not open as a Git repository, whether it was
                        // freshly cloned or left over from before.
                        throw new ArgumentException("ERROR : GIT Error Clone. Error: Invalid GIT Repository. Path:'" + result + "'");
                    }
                }
                else
                {
                    throw new ArgumentException("ERROR : GIT Error Clone. Error: Parameter 'SourcePath' is empty.");
                }
            }
            else
            {
                throw new ArgumentException("ERROR : GIT Error Clone. Error: Parameter 'SourceUrlGit' is empty.");
            }

            return true;
        }

        /// <summary>
        /// Wraps a value in double quotes for the command line. Quotes inside the value are
        /// removed, and trailing backslashes are doubled so the closing quote is not read as
        /// escaped. For example, C:\src\ has one trailing backslash and becomes "C:\src\\", a"b
        /// becomes "ab", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var text = (value ?? string.Empty).Replace("\"", string.Empty);
            var trailingBackslashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text + new string('\\', trailingBackslashes) + "\"";
        }
    }
}
