/*
 * Creates a named workspace for the context's user and maps ServerPath to the local SourcePath.
 * Before mapping, it removes any workspace that already owns SourcePath by running the delete
 * command, which also deletes that workspace's local folder. It returns false for an empty name or
 * an unexpected create result, and server errors are rethrown as TeamFoundationServerException.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public class TfsCommandWorkspaceCreate : TfsCommandWorkspace
    {
        private readonly TfsCommandWorkspaceDelete _tfsCommandWorkspaceDelete;
        public TfsCommandWorkspaceCreate(IFileServices fileServices, TfsTeamProjectCollection tfsTeamProjectCollection) :
            base(fileServices, tfsTeamProjectCollection)
        {
            // The delete command is built once per instance and shares this command's file
            // services and collection.
            _tfsCommandWorkspaceDelete = new TfsCommandWorkspaceDelete(fileServices, tfsTeamProjectCollection);
        }

        protected override bool OnExecute(params object[] parameters)
        {
            // This cast runs before the try, so a non-string parameter is not wrapped.
            string WorkspaceName = (string)parameters[0];
            bool executeOk = false;
            try
            {
                _receiver.LogAction($"TFS Workspace.Create init. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}', Target:'{_receiver.Target}'");

                if (!string.IsNullOrEmpty(WorkspaceName))
                {
                    VersionControlServer versionControlServer = _teamProjectCollection.GetService<VersionControlServer>();
                    // The owner is the plain UserName, without the domain, and the comment is
                    // fixed text.
                    Workspace workspace = versionControlServer.CreateWorkspace(WorkspaceName, _receiver.Credentials.UserName, "Temporary workspace for file retrieval");

                    // The name check ignores case, so a workspace the server returns under
                    // different casing still counts as created.
                    if (workspace != null && workspace.Name.Equals(WorkspaceName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Cleaning happens before Map, so the new mapping does not clash with a
                        // workspace already bound to SourcePath. The new workspace has no mappings
                        // yet, so the lookup cannot find it.
                        CleanPreviousWorkspace(versionControlServer);
                        workspace?.Map(_receiver.ServerPath, _receiver.SourcePath);
                        executeOk = true;
                    }
                    else
                    {
                        _receiver.LogAction($"TFS Workspace.Create - Error: Workspace not created or created incorrectly. Workspace Name: '{workspace?.Name}'");
                    }
                }
                else
                {
                    _receiver.LogAction($"TFS Workspace.Create - Error: Workspace input is null or empty. Workspace: '{WorkspaceName}'");
                }
            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS Workspace.Create - Exception: {e}");
            }
            finally
            {
                _receiver.LogAction($"TFS Workspace.Create - Result: {executeOk}.");
                _receiver.LogAction($"TFS Workspace.Create end. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}', Target:'{_receiver.Target}'");
            }

            return executeOk;
        }

        /// <summary>
        /// Looks up the workspace that maps the local SourcePath and does nothing when none exists.
        /// </summary>
        private void CleanPreviousWorkspace(VersionControlServer versionControlServer)
        {
            // TryGetWorkspace resolves by local path rather than by name, so it finds a workspace
            // of any name.
            Workspace existParentWorkspace = versionControlServer.TryGetWorkspace(_receiver.SourcePath);
            if (existParentWorkspace != null)
            {
                _receiver.LogAction($"TFS Workspace.Create - Exist workspace in path '{_receiver.SourcePath}'. Workspace Name to clean: {existParentWorkspace?.Name}'");

                _receiver.LogAction($"TFS Workspace.Create.CleanWorkspace init.");

                // Runs the delete command with the same context. That command also deletes the old
                // workspace's first mapped local folder from disk. Its result is not checked, and
                // any exception reaches OnExecute's catch and is wrapped again.
                _tfsCommandWorkspaceDelete.Execute(_receiver, existParentWorkspace.Name);

                _receiver.LogAction($"TFS Workspace.Create.CleanWorkspace - Workspace cleaned!. Workspace Name: '{existParentWorkspace?.Name}'");

                _receiver.LogAction($"TFS Workspace.Create.CleanWorkspace end.");
            }
        }
    }
}
