/*
 * Serves version-control operations for TFS by placing a new command on the shared invoker and
 * running it with the invoker's current context. The context must be set on the invoker first, and
 * Workspace must hold the workspace name for the operations that create, get, check in or delete a
 * workspace. Getting code is two commands in sequence: create and map a workspace, then download
 * into it.
 */
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    internal class VersionControlTfs:IVersionControl
    {
        /// <summary>
        /// Name given to the workspace commands. When it is null or empty, create, get, check-in
        /// and delete all return false.
        /// </summary>
        public string Workspace { get; set; }
        private readonly TfsTeamProjectCollection _teamProjectCollection;
        private readonly IFileServices _fileServices;
        private readonly IBytesFormatService _bytesFormatService;
        private readonly ICommandInvoker _tfsCommandInvoker;
        /// <summary>
        /// Refreshed from the invoker at the start of each operation. The commands receive the
        /// invoker's own context, not this field.
        /// </summary>
        public VersionControlContextDto _receiver;

        public VersionControlTfs(ICommandInvoker tfsCommandInvoker, IFileServices fileServices, IBytesFormatService bytesFormatService, TfsTeamProjectCollection teamProjectCollection)
        {
            _tfsCommandInvoker = tfsCommandInvoker;
            _fileServices = fileServices;
            _bytesFormatService = bytesFormatService;
            _teamProjectCollection = teamProjectCollection;
        }

        public bool CheckCredentials()
        {
            _receiver = _tfsCommandInvoker.Context;
            _tfsCommandInvoker.SetCommand(new TfsCommandCheckCredentials(_fileServices, _teamProjectCollection));
            // The invoker has no context until SetContext is called, so the command would run
            // against a null receiver.
            return _tfsCommandInvoker.ExecuteCommand();

        }

        public bool CreateTag(string nameTag, string messageTag = "")
        {
            _receiver = _tfsCommandInvoker.Context;
            _tfsCommandInvoker.SetCommand(new TfsCommandCreateLabel(_fileServices, _teamProjectCollection));
            return _tfsCommandInvoker.ExecuteCommand(nameTag);
        }


        public bool GetCode()
        {
            _receiver = _tfsCommandInvoker.Context;
            _tfsCommandInvoker.SetCommand(new TfsCommandWorkspaceCreate(_fileServices,_teamProjectCollection));
            // The download runs only if creation succeeds. Creation may already have deleted an
            // older workspace on SourcePath and its local files.
            var executed = _tfsCommandInvoker.ExecuteCommand(Workspace);
            bool ok = false;
            if (executed)
            {
                _tfsCommandInvoker.SetCommand(new TfsCommandWorkspaceGet(_fileServices, _bytesFormatService, _teamProjectCollection));
                ok = _tfsCommandInvoker.ExecuteCommand(Workspace);
            }
            return ok;
        }

        public bool IsTag()
        {
            _receiver = _tfsCommandInvoker.Context;
            _receiver.LogAction($"TFS IsTag init. Server:'{_receiver.SourceUrl}',  Target:'{_receiver.Target}'.");
            bool executeOk = false;
            _receiver.LogAction($"TFS IsTag - Result:{executeOk}.");
            _receiver.LogAction($"TFS IsTag end. Server:'{_receiver.SourceUrl}',  Target:'{_receiver.Target}'.");
            return executeOk;
        }

        public bool UploadCode(string message)
        {
            _receiver = _tfsCommandInvoker.Context;
            _tfsCommandInvoker.SetCommand(new TfsCommandWorkspaceCheckin(_fileServices, _teamProjectCollection));
            // The include-add-items flag comes from the context and becomes the check-in command's
            // third parameter.
            return _tfsCommandInvoker.ExecuteCommand(Workspace, message, _receiver.IncludeAddItems);
        }

        public bool Clear()
        {
            _receiver = _tfsCommandInvoker.Context;
            _tfsCommandInvoker.SetCommand(new TfsCommandWorkspaceDelete(_fileServices, _teamProjectCollection));
            // Deleting the workspace also deletes its first mapped local folder on disk.
            return _tfsCommandInvoker.ExecuteCommand(Workspace);
        }
    }
}
