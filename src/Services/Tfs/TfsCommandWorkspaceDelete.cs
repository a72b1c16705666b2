/*
 * Deletes a named workspace from the server and, only if that succeeds, deletes the local folder
 * of its first mapping. It returns false when the workspace is not found or the server delete
 * fails. Errors are rethrown as TeamFoundationServerException.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public class TfsCommandWorkspaceDelete : TfsCommandWorkspace
    {
        public TfsCommandWorkspaceDelete(IFileServices fileServices, TfsTeamProjectCollection tfsTeamProjectCollection) : base(fileServices, tfsTeamProjectCollection)
        {
        }
        protected override bool OnExecute(params object[] parameters)
        {
            // This cast runs before the try, so a non-string parameter is not wrapped.
            string WorkspaceName = (string)parameters[0];
            bool executeOk = false;
            try
            {
                _receiver.LogAction($"TFS Workspace.Delete init. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Workspace:'{WorkspaceName}', Path:'{_receiver.SourcePath}'.");

                var workspace = FindBy(WorkspaceName);

                if (workspace != null)
                {
                    // The local path is read before the delete. FindBy returns only workspaces
                    // with at least one mapping, so index 0 exists.
                    string path = workspace.Folders[0].LocalItem;
                    // Local files are removed only after the server delete reports success.
                    // Otherwise the folder stays and the result is false.
                    if (workspace.Delete())
                    {
                        // Clears file attributes and removes the whole tree. A folder already gone
                        // is ignored.
                        _fileServices.DeletePath(path);
                        executeOk = true;
                    }
                }

            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS Workspace.Delete - Exception: {e}");
            }
            finally
            {
                _receiver.LogAction($"TFS Workspace.Delete - Result: {executeOk}.");
                _receiver.LogAction($"TFS Workspace.Delete end. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Workspace:'{WorkspaceName}', Path:'{_receiver.SourcePath}'.");
            }

            return executeOk;

        }
    }
}
