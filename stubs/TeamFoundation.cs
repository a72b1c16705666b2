// Stand-in for the Team Foundation client library and server: the collection URL is a file URL of
// a local folder that holds the server's items. Only the members that the library calls are here.
using System;
using System.IO;
using System.Net;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServerException : Exception
    {
        public TeamFoundationServerException(string message) : base(message) { }
    }

    public class TeamFoundationServerUnauthorizedException : TeamFoundationServerException
    {
        public TeamFoundationServerUnauthorizedException(string message) : base(message) { }
    }
}

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        private readonly Uri _uri;
        private readonly ICredentials _credentials;
        private readonly VersionControlServer _versionControlServer;

        public TfsTeamProjectCollection(Uri uri, ICredentials credentials)
        {
            _uri = uri;
            _credentials = credentials;
            _versionControlServer = new VersionControlServer(uri);
        }

        public void EnsureAuthenticated()
        {
            if (!Directory.Exists(_uri.LocalPath))
            {
                throw new TeamFoundationServerException($"The collection '{_uri}' does not exist.");
            }

            if (string.IsNullOrEmpty(_credentials?.GetCredential(_uri, "Basic")?.UserName))
            {
                throw new TeamFoundationServerUnauthorizedException($"No user name given for '{_uri}'.");
            }
        }

        public T GetService<T>() where T : class
        {
            return _versionControlServer as T;
        }
    }
}
