/*
 * Creates a TFS label named by the first parameter on the context's ServerPath, owned by the
 * domain-qualified user. It returns true only when the server reports exactly one label result. A
 * label that already exists gives a logged false, and server errors are rethrown as
 * TeamFoundationServerException.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public class TfsCommandCreateLabel : TfsCommand
    {
        public TfsCommandCreateLabel(IFileServices fileServices, TfsTeamProjectCollection tfsTeamProjectCollection) : base(fileServices, tfsTeamProjectCollection)
        {
        }
        protected override bool OnExecute(params object[] parameters)
        {
            // This cast runs before the try, so a non-string first parameter throws
            // InvalidCastException unwrapped.
            string nameLabel =(string) parameters[0];
            bool executeOk = false;
            try
            {

                _receiver.LogAction($"TFS CreateLabel init. Server:'{_receiver.SourceUrl}', ServerPath:'{_receiver.ServerPath}', LabelName:'{nameLabel}'.");

                VersionControlServer versionControl = _teamProjectCollection.GetService<VersionControlServer>();
                // True when no label with this name exists on ServerPath. Only then is a label
                // created.
                bool isNewLabel = versionControl.QueryLabels(nameLabel, _receiver.ServerPath,null,false).Length == 0;

                if (isNewLabel)
                {
                    // The label name is also passed as the label's comment, and its scope is
                    // ServerPath.
                    VersionControlLabel label = new VersionControlLabel(versionControl, nameLabel, GetUserWithDomain(), _receiver.ServerPath, nameLabel);
                    // RecursionType.None labels only the item at ServerPath itself, at its latest
                    // version, not the items beneath it.
                    ItemSpec itemSpec = new ItemSpec(_receiver.ServerPath, RecursionType.None);
                    LabelItemSpec[] arrayItems = new[] { new LabelItemSpec(itemSpec, VersionSpec.Latest, false) };

                    _receiver.LogAction("TFS CreateLabel - Creating label... [" + _receiver.ServerPath + "]");
                    LabelResult[] result = versionControl.CreateLabel(label, arrayItems, LabelChildOption.Fail);

                    // One LabelItemSpec was sent, so success means a non-null array with exactly
                    // one entry. Any other count gives false.
                    executeOk = (result != null && result.Length == 1);
                }
                else
                {
                    // No exception is thrown here, so callers see only false and must read the log
                    // to tell this case from a failed create.
                    _receiver.LogAction($"TFS CreateLabel - Error: label already exists. LabelName:'{nameLabel}'.");
                }
            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS CreateLabel - Exception: {e}");
            }
            finally
            {
                _receiver.LogAction($"TFS CreateLabel - Result: {executeOk}.");
                _receiver.LogAction($"TFS CreateLabel end. Server:'{_receiver.SourceUrl}', ServerPath:'{_receiver.ServerPath}', LabelName:'{nameLabel}'.");
            }

            return executeOk;
        }

    }
}
