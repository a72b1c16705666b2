/*
 * Base class for commands that act on a TFS project collection. It holds the collection and the
 * file services that every subclass shares.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services.Tfs
{
    public abstract class TfsCommand : Command
    {
        protected readonly IFileServices _fileServices;
        protected readonly TfsTeamProjectCollection _teamProjectCollection;


        protected TfsCommand(IFileServices fileServices, TfsTeamProjectCollection teamProjectCollection)
            : base()
        {
            _fileServices = fileServices;
            _teamProjectCollection = teamProjectCollection;
        }

        /// <summary>
        /// Reads the credentials from _receiver in the base Command, so the context must carry
        /// Credentials. For example, Domain "CORP" and UserName "ana" give "CORP\ana".
        /// </summary>
        protected string GetUserWithDomain()
        {
            return $"{_receiver.Credentials.Domain}\\{_receiver.Credentials.UserName}";
        }
    }
}
