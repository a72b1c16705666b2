/*
 * Base class for workspace commands. It adds a lookup that finds a workspace by name on the
 * collection's version control server and logs whether it was found.
 */
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public abstract class TfsCommandWorkspace : TfsCommand
    {
        protected TfsCommandWorkspace(IFileServices fileServices, TfsTeamProjectCollection tfsTeamProjectCollection) :
            base(fileServices, tfsTeamProjectCollection)
        {
        }

        /// <summary>
        /// Returns null for a null or empty name, when nothing matches, or when the first match has
        /// no folder mappings. Otherwise it returns the first match.
        /// </summary>
        protected Workspace FindBy(string WorkspaceId)
        {
            Workspace workspace = null;
            if (!string.IsNullOrEmpty(WorkspaceId))
            {
                // Owner and computer are passed as null, so the query matches on the name alone.
                Workspace[] workspaces = _teamProjectCollection.GetService<VersionControlServer>()
                    .QueryWorkspaces(WorkspaceId, null, null);
                // Requiring at least one mapping lets the delete command read Folders[0] without a
                // bounds check.
                if (workspaces.Any() && workspaces[0].Folders.Any())
                {
                    workspace = workspaces[0];
                }

                if (workspace == null)
                {
                    _receiver.LogAction($"TFS Workspace.FindBy - Error: Workspace not found in {_receiver.SourceUrl}. Workspace: '{WorkspaceId}'");
                }
                else
                {
                    _receiver.LogAction($"TFS Workspace.FindBy - Workspace found succesfully. Name:'{workspace.Name}', Computer:'{workspace.Computer}', Location:'{workspace.Location}', OwnerName:'{workspace.OwnerName}'"); 
                }
            }
            else
            {
                _receiver.LogAction($"TFS Workspace.FindBy - Error: Workspace input is null or empty. Workspace: '{WorkspaceId}'");
            }
            return workspace;
        }


    }
}
