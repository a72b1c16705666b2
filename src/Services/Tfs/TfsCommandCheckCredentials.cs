/*
 * Asks the server to authenticate the collection's credentials. It returns true on success and
 * false when the server rejects the user. Any other error is wrapped and rethrown as
 * TeamFoundationServerException.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public class TfsCommandCheckCredentials : TfsCommand
    {
        
        public TfsCommandCheckCredentials(IFileServices fileServices, TfsTeamProjectCollection tfsTeamProjectCollection) : base(fileServices, tfsTeamProjectCollection)
        {
        }

        protected override bool OnExecute(params object[] parameters)
        {
            bool executeOk = false;
            try
            {
                _receiver.LogAction($"TFS CheckCredentials init. Server:'{_receiver.SourceUrl}'.");

                // EnsureAuthenticated throws when authentication fails, so reaching the next line
                // means it succeeded.
                _teamProjectCollection.EnsureAuthenticated();
                executeOk = true;
            }
            catch (TeamFoundationServerUnauthorizedException e)
            {
                // A rejected user is an expected outcome: it is logged and gives false instead of
                // throwing.
                _receiver.LogAction($"TFS CheckCredentials - Error: Unauthorized user[{_receiver.Credentials.UserName}] for server [{_receiver.SourceUrl}]. Exception: {e}");
            }
            catch (Exception e)
            {
                throw new TeamFoundationServerException($"TFS CheckCredentials - Exception: {e}");
            }
            finally
            {
                // The finally block also runs on the rethrow path, so the log always records a
                // result. That result is false when an exception escaped.
                _receiver.LogAction($"TFS CheckCredentials - Result: {executeOk}.");
                _receiver.LogAction($"TFS CheckCredentials end. Server:'{_receiver.SourceUrl}'.");
            }

            return executeOk;
        }

    }
}
