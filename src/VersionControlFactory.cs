/*
 * Builds a Git or TFS version-control service from a context object, passing the injected
 * dependencies to whichever implementation it creates. Create first turns the context's source
 * path into an absolute path and gives the context to the command invoker before construction. For
 * Git it also derives the repository folder; for TFS it opens a team project collection from the
 * source URL and credentials and copies the workspace onto the result. Any other type throws
 * NotImplementedException.
 */
using System;
using Microsoft.TeamFoundation.Client;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using Bralavia.SourceVersionControl.Services.Git;
using Bralavia.SourceVersionControl.Services.Tfs;
using Path = System.IO.Path;

namespace Bralavia.SourceVersionControl
{
    public class VersionControlFactory : IVersionControlFactory
    {
        private readonly IFileServices _fileServices;
        private readonly IBytesFormatService _bytesFormatService;
        private readonly IGitHandlers _gitHandlers;
        private readonly ITaskServices _taskServices;
        /// <summary>
        /// One invoker instance is given to every service this factory creates, and each Create
        /// call replaces its context through SetContext.
        /// </summary>
        private readonly ICommandInvoker _commandInvoker;
        
        public VersionControlFactory(ICommandInvoker gitCommandInvoker, IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices)
        {
            _commandInvoker = gitCommandInvoker;
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _gitHandlers = gitHandlers;
            _taskServices = taskServices;
        }

        public IVersionControl Create(VersionControlContextDto versionControlContextDto)
        {
            IVersionControl result;
            // Changes the caller's DTO: a relative path is resolved against the process's current
            // directory, so later code sees an absolute path.
            versionControlContextDto.SourcePath = Path.GetFullPath(versionControlContextDto.SourcePath);
            switch (versionControlContextDto.Type)
            {
                case VersionControlType.GIT:
                    _commandInvoker.SetContext(versionControlContextDto);
                    // For a SourcePath of C:\repo, RepoPath becomes C:\repo\.git.
                    versionControlContextDto.RepoPath = Path.Combine(versionControlContextDto.SourcePath, ".git");
                    result = new Services.Git.VersionControlGit(_commandInvoker, _fileServices, _bytesFormatService, _gitHandlers, _taskServices);
                    break;
                case VersionControlType.TFS:
                    _commandInvoker.SetContext(versionControlContextDto);
                    TfsTeamProjectCollection tf = new TfsTeamProjectCollection(new Uri(versionControlContextDto.SourceUrl), versionControlContextDto.Credentials);
                    result = new VersionControlTfs(_commandInvoker, _fileServices, _bytesFormatService, tf);
                    result.Workspace = versionControlContextDto.Workspace;
                    break;
                default:
                    throw new NotImplementedException("VersionControl not implemented.");
            }

            return result;
        }
    }
}
