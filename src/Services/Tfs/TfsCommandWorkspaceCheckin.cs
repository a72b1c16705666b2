/*
 * Checks in the pending changes of a named workspace with a given message. It can first pend adds
 * for new files under the context's SourcePath. It returns true whenever the workspace is found,
 * and server errors are rethrown as TeamFoundationServerException.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
     public class TfsCommandWorkspaceCheckin : TfsCommandWorkspace
    {
        public TfsCommandWorkspaceCheckin(IFileServices fileServices,TfsTeamProjectCollection tfsTeamProjectCollection) : base(fileServices, tfsTeamProjectCollection)
        {
        }

        protected override bool OnExecute(params object[] parameters)
        {
            // Expects the workspace name, the check-in message and a bool include-add-items flag,
            // in that order. These casts run before the try, so a wrong type is not wrapped.
            string WorkspaceName = (string)parameters[0];
            string CheckInMessage = (string)parameters[1];
            int ChangeSetId = 0;
            bool executeOk = false;
            bool includeAddItems =(bool)parameters[2];
            int countChangeSets = 0;
            try
            {
                _receiver.LogAction($"TFS Workspace.Checkin init. Workspace:'{WorkspaceName}', CountChangeSets:'{countChangeSets}' Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}'.");
               
                var workspace = FindBy(WorkspaceName);

                if (workspace != null)
                {
                    if (includeAddItems)
                    {
                        // Pends adds recursively under SourcePath, so local files not yet under
                        // version control join this check-in.
                        workspace.PendAdd(_receiver.SourcePath, true);
                    }
                    PendingChange[] changes = workspace.GetPendingChanges();
                    if(changes.Any())
                    {
                        _receiver.LogAction($"TFS Workspace.CheckIn - CountPendingChanges:[{changes.Length}]");
                        // CheckIn returns the new changeset id, which the final log line shows. It
                        // stays 0 when nothing was checked in.
                        ChangeSetId = workspace.CheckIn(changes, CheckInMessage);
                    }
                    else
                    {
                        _receiver.LogAction($"TFS Workspace.Checkin - Error: No pending checkins in TFS. IncludeAddItems: {includeAddItems}.");
                    }

                    
                    // True once the workspace is found, even if there was nothing to check in.
                    // Only a missing workspace gives false.
                    executeOk = true;
                }
            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS Workspace.Checkin - Exception:{e}");
            }
            finally
            {
                _receiver.LogAction($"TFS Workspace.Checkin - Result: {executeOk}.");
                _receiver.LogAction($"TFS Workspace.Checkin end. Workspace:'{WorkspaceName}', ChangeSetId:'{ChangeSetId}' Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}'.");
            }

            return executeOk;

        }
    }
}
