// Stand-in for the presence services that the Zoom (016) and Teams (034) plug-ins poll, and for
// their users' interactive sign-in (a browser, MSAL's window), which cannot run here: SignIn hands
// back a new access token, as a finished sign-in would. An HttpListener on 127.0.0.1 answers Zoom's
// GET /users/me/presence_status ({"status": ...}) and Microsoft Graph's GET /me/presence
// ({"availability": ...}) with the presence of the bearer token's user, and 401 for a token it did
// not hand out or was told to refuse.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace VendorCloud
{
    public class PresenceService : LocalService
    {
        private readonly Dictionary<string, string> _presences = new Dictionary<string, string>();

        /// <summary>
        /// What a sign-in ends with: a token for a user who shows the presence given.
        /// </summary>
        public string SignIn(string presence)
        {
            var token = Guid.NewGuid().ToString("N");
            SetPresence(token, presence);
            return token;
        }

        /// <summary>
        /// What the user does in Zoom or Teams: the token's user shows another presence.
        /// </summary>
        public void SetPresence(string token, string presence)
        {
            lock (_presences)
                _presences[token] = presence;
        }

        /// <summary>
        /// The service refuses the token from now on, as it does one that was revoked.
        /// </summary>
        public void Refuse(string token)
        {
            lock (_presences)
                _presences.Remove(token);
        }

        protected override (int status, string body, string contentType) Answer(HttpListenerRequest request)
        {
            var token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            string presence;
            lock (_presences)
            {
                if (!_presences.TryGetValue(token, out presence))
                {
                    return (401, null, null);
                }
            }
            switch (request.Url.AbsolutePath)
            {
                case "/users/me/presence_status":
                    return (200, JsonConvert.SerializeObject(new Dictionary<string, object> { ["status"] = presence }), "application/json");
                case "/me/presence":
                    return (200, JsonConvert.SerializeObject(new Dictionary<string, object> { ["availability"] = presence, ["activity"] = presence }), "application/json");
                default:
                    return (404, null, null);
            }
        }
    }
}
