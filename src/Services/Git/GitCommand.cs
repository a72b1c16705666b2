/*
 * Base class for the Git commands below. It holds the file, byte-formatting, Git handler, task and
 * CLI executor services that each subclass's OnExecute uses. Each subclass chooses a constructor,
 * and of those shown, only cloning supplies a CLI executor.
 */
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Git
{
    public abstract class GitCommand : Command
    {
        protected const string CONST_COMPLETED = "Completed.";

        protected readonly IFileServices _fileServices;
        protected readonly IBytesFormatService _bytesFormatService;
        protected readonly IGitHandlers _gitHandlers;
        protected readonly ITaskServices _taskServices;
        protected readonly IGitCLIExecutor _gitCLIExecutor;

        /// <summary>
        /// Used by commands that may run the git command-line tool; the clone command reads
        /// _gitCLIExecutor when the receiver asks for the CLI.
        /// </summary>
        protected GitCommand(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices, IGitCLIExecutor gitCLIExecutor)
        {
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _gitHandlers = gitHandlers;
            _taskServices = taskServices;
            _gitCLIExecutor = gitCLIExecutor;
        }

        /// <summary>
        /// Leaves _gitCLIExecutor null, so a command built this way must not reach a path that runs
        /// the command-line tool.
        /// </summary>
        protected GitCommand(IFileServices fileServices, IBytesFormatService bytesFormatService, IGitHandlers gitHandlers, ITaskServices taskServices)
        {
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _gitHandlers = gitHandlers;
            _taskServices = taskServices;
            _gitCLIExecutor = null;
        }
    }
}
