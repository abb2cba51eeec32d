// Stand-in for the Team Foundation client library and server (Microsoft.TeamFoundation.Client), which
// are not served. Only the members the TFS client calls are here. The collection URL is a file URL of
// the folder that holds the repository (file:///srv/tfs); Repository.cs tells its layout.
using System;
using System.IO;
using System.Net;

using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class BasicAuthCredential
    {
        public BasicAuthCredential(ICredentials credentials)
        {
        }
    }

    public class TfsClientCredentials
    {
        public TfsClientCredentials(BasicAuthCredential credential)
        {
        }

        public bool AllowInteractive { get; set; }
    }

    /// <summary>
    /// The folder keeps no users or passwords, so any credentials are taken.
    /// </summary>
    public class TfsTeamProjectCollection
    {
        private readonly Uri _uri;

        public TfsTeamProjectCollection(Uri uri, ICredentials credentials)
        {
            _uri = uri;
        }

        public TfsTeamProjectCollection(Uri uri, TfsClientCredentials credentials)
        {
            _uri = uri;
        }

        public void Authenticate()
        {
            if (!_uri.IsFile || !Directory.Exists(_uri.LocalPath))
            {
                throw new IOException(string.Format("The collection '{0}' could not be reached: it is not the file URL of a folder.", _uri));
            }
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(VersionControlServer) ? new VersionControlServer(_uri.LocalPath) : null;
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }
    }
}
