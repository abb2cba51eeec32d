/*
 * Supplies the 2013 client, changing only how the team project collection is created: with basic
 * authentication it builds non-interactive credentials and authenticates at once, and otherwise it
 * defers to the base implementation.
 */
using System;

using Microsoft.TeamFoundation.Client;

using Continua.TFS.Common;

namespace Continua.TFS2013
{
    public class TFSClient : TFSClientBase, ITFSClient
    {
        protected override TfsTeamProjectCollection GetTeamProjectCollection(string server, string username, string password, bool useBasicAuth)
        {
            if (useBasicAuth)
            {
                try
                {
                    TfsClientCredentials credentials = new TfsClientCredentials(new BasicAuthCredential(GetCredentials(username, password)));

                    // With prompts disabled, bad credentials fail inside Authenticate and are
                    // rethrown as a TFSClientException naming the server, instead of opening a
                    // login dialog.
                    credentials.AllowInteractive = false;

                    TfsTeamProjectCollection tpc = new TfsTeamProjectCollection(new Uri(server), credentials);

                    tpc.Authenticate();

                    return tpc;
                }
                catch (Exception e)
                {
                    throw new TFSClientException("Failed to authenticate with server {0} : {1}", server, e.Message);
                }
            }
            else
            {
                return base.GetTeamProjectCollection(server, username, password, useBasicAuth);
            }
        }
    }
}
