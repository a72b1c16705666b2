/*
 * Downloads the full tree under the context's ServerPath, at its latest version, into a workspace
 * found by name. It logs the file count and a human-readable byte size from the bytes-format
 * service, and succeeds only when the get reports no failures and no conflicts.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public class TfsCommandWorkspaceGet : TfsCommandWorkspace
    {
        /// <summary>
        /// Used only to turn the downloaded byte count into a readable size for the log.
        /// </summary>
        private readonly IBytesFormatService _bytesFormatService;
        public TfsCommandWorkspaceGet(IFileServices fileServices, IBytesFormatService bytesFormatService, TfsTeamProjectCollection tfsTeamProjectCollection) : base(fileServices, tfsTeamProjectCollection)
        {
            _bytesFormatService = bytesFormatService;
        }
        protected override bool OnExecute(params object[] parameters)
        {
            // This cast runs before the try, so a non-string parameter is not wrapped.
            string WorkspaceName = (string)parameters[0];
            bool executeOk = false;
            try
            {
                _receiver.LogAction($"TFS Workspace.Get init. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}', Target:'{_receiver.Target}'");

                Workspace workspace = FindBy(WorkspaceName);

                // A workspace that is missing or has no mappings, or a get with failed or
                // conflicting files, gives false. Server errors are rethrown as
                // TeamFoundationServerException.
                if (workspace != null)
                {
                    // RecursionType.Full takes every item beneath ServerPath, not only the folder
                    // itself.
                    GetRequest getRequest = new GetRequest(new ItemSpec(_receiver.ServerPath, RecursionType.Full),
                        VersionSpec.Latest);

                    _receiver.LogAction("TFS Workspace.Get - Getting code... [" + _receiver.SourcePath + "]");
                    // GetAll fetches every item even if the server believes the workspace already
                    // has it, and Overwrite replaces writable local files, so the local copy is
                    // fully refreshed.
                    GetStatus getStatus = workspace?.Get(getRequest, GetOptions.Overwrite | GetOptions.GetAll);
                    _receiver.LogAction($"TFS Workspace.Get - Files Downloaded: {getStatus?.NumFiles}.");
                    // A null status logs 0 bytes. For example, 1536 bytes gives magnitude 1 and
                    // 1536 / 1024 = 1.5, logged as "1.50 KB".
                    _receiver.LogAction($"TFS Workspace.Get - Bytes Downloaded: {_bytesFormatService.SizeSuffix(getStatus?.NumBytes ?? 0, 2)}." );
                    // A null status makes the lifted comparison false and short-circuits the &&,
                    // so the result is false.
                    executeOk = getStatus?.NumFailures == 0 && getStatus.NumConflicts == 0;
                }
            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS Workspace.Get - Exception: {e}");
            }
            finally
            {
                _receiver.LogAction($"TFS Workspace.Get - Result: {executeOk}.");
                _receiver.LogAction($"TFS Workspace.Get end. Workspace:'{WorkspaceName}', Server:'{_receiver.SourceUrl}', Path:'{_receiver.SourcePath}', Target:'{_receiver.Target}'");
            }

            return executeOk;

        }
    }
}
