// Stand-in for the chat services the notification plug-ins post to: Slack's Web API (chat.postMessage), Stride
// (token, conversations, rosters, users, messages), Mattermost's REST API v4 (channels, users, direct channels,
// posts), HipChat's API v2 (room notifications, user messages) and Teams incoming webhooks. Each keeps what it is
// sent and answers with the service's own shapes and error codes.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace HttpServices
{
    /// <summary>
    /// POST /api/chat.postMessage (base URL http://127.0.0.1:port/api). Channels are held in "slack/channels"
    /// ({id, name}); messages go to "slack/messages". Errors come as 200 {ok:false, error:code}.
    /// </summary>
    public sealed class SlackService : StandInService
    {
        public SlackService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "slack";

        public override bool Handle(Exchange x)
        {
            if (x.Path != "/api/chat.postMessage" || x.Method != "POST")
                return false;

            if (x.Bearer == null)
                return Error(x, "not_authed");
            var body = x.Json() as JObject;
            if (body == null)
                return Error(x, "invalid_json");

            var channelName = ((string)body["channel"] ?? string.Empty).TrimStart('#');
            var channel = Items("channels").FirstOrDefault(c => (string)c["id"] == channelName || string.Equals((string)c["name"], channelName, StringComparison.OrdinalIgnoreCase));
            if (channel == null)
                return Error(x, "channel_not_found");

            var text = (string)body["text"];
            var attachments = body["attachments"] as JArray;
            if (string.IsNullOrWhiteSpace(text) && (attachments == null || attachments.Count == 0))
                return Error(x, "no_text");
            if (attachments != null && attachments.Count > 100)
                return Error(x, "too_many_attachments");
            if (text != null && text.Length > 40000)
                return Error(x, "msg_too_long");

            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "." + Store.Next("slack/ts").ToString("000000");
            var message = new JObject
            {
                ["type"] = "message",
                ["subtype"] = "bot_message",
                ["text"] = text,
                ["username"] = body["username"],
                ["icon_emoji"] = body["icon_emoji"],
                ["icon_url"] = body["icon_url"],
                ["attachments"] = attachments,
                ["ts"] = ts
            };
            foreach (var empty in message.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                empty.Remove();
            Items("messages").Add(new JObject { ["channel"] = channel["id"], ["message"] = message });
            x.Reply(200, new JObject { ["ok"] = true, ["channel"] = channel["id"], ["ts"] = ts, ["message"] = message });
            return true;
        }

        public override JObject Add(string collection, JObject item)
        {
            if (item["id"] == null)
                item["id"] = "C" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            return Store.Put(Collection(collection), "id", item);
        }

        static bool Error(Exchange x, string code)
        {
            x.Reply(200, new JObject { ["ok"] = false, ["error"] = code });
            return true;
        }
    }

    /// <summary>
    /// POST /oauth/token, GET /site/{cloudId}/conversation[?query=], GET .../conversation/{id}/roster,
    /// GET /scim/site/{cloudId}/Users/{id}, POST .../conversation/{id}/message and .../conversation/user/{id}/message
    /// (base URL http://127.0.0.1:port). Held: "stride/clients" ({client_id, client_secret}),
    /// "stride/conversations" ({id, name, roster:[userId], cloudId?}), "stride/users" ({id, userName, nickName,
    /// emails:[{value, primary}], cloudId?}); messages go to "stride/messages".
    /// </summary>
    public sealed class StrideService : StandInService
    {
        public StrideService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "stride";

        public override bool Handle(Exchange x)
        {
            var s = x.Segments;
            if (x.Path == "/oauth/token" && x.Method == "POST")
                return Token(x);
            var site = s.Length >= 3 && s[0] == "site" && s[2] == "conversation";
            var scim = s.Length == 5 && s[0] == "scim" && s[1] == "site" && s[3] == "Users";
            if (!site && !scim)
                return false;

            // Only the presence of a bearer token is checked. The tokens that Token issues and
            // keeps in "stride/tokens" are never compared, unlike the real service, which rejects
            // an unknown token.
            if (x.Bearer == null)
            {
                x.Reply(401, new JObject { ["message"] = "Unauthorized" });
                return true;
            }

            var cloudId = scim ? s[2] : s[1];
            if (scim && x.Method == "GET")
            {
                var user = InCloud("users", cloudId).FirstOrDefault(u => (string)u["id"] == s[4]);
                if (user == null)
                    return NotFound(x, "User not found");
                x.Reply(200, Public(user));
            }
            else if (s.Length == 3 && x.Method == "GET")
            {
                var query = x.Query["query"];
                var values = InCloud("conversations", cloudId)
                    .Where(c => string.IsNullOrEmpty(query) || ((string)c["name"] ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(c => new JObject { ["id"] = c["id"], ["name"] = c["name"] });
                var list = new JArray(values.ToArray());
                x.Reply(200, new JObject { ["values"] = list, ["size"] = list.Count });
            }
            else if (s.Length == 5 && s[4] == "roster" && x.Method == "GET")
            {
                var conversation = InCloud("conversations", cloudId).FirstOrDefault(c => (string)c["id"] == s[3]);
                if (conversation == null)
                    return NotFound(x, "Conversation not found");
                var roster = conversation["roster"] as JArray ?? new JArray();
                x.Reply(200, new JObject { ["values"] = roster, ["size"] = roster.Count });
            }
            else if (s.Length == 5 && s[4] == "message" && x.Method == "POST")
            {
                if (!InCloud("conversations", cloudId).Any(c => (string)c["id"] == s[3]))
                    return NotFound(x, "Conversation not found");
                Keep(x, cloudId, "conversationId", s[3]);
            }
            else if (s.Length == 6 && s[3] == "user" && s[5] == "message" && x.Method == "POST")
            {
                if (!InCloud("users", cloudId).Any(u => (string)u["id"] == s[4]))
                    return NotFound(x, "User not found");
                Keep(x, cloudId, "userId", s[4]);
            }
            else
            {
                return false;
            }
            return true;
        }

        bool Token(Exchange x)
        {
            var body = x.Json() as JObject ?? new JObject();
            if ((string)body["grant_type"] != "client_credentials")
            {
                x.Reply(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Unsupported grant type: " + body["grant_type"] });
                return true;
            }
            if (!Items("clients").Any(c => (string)c["client_id"] == (string)body["client_id"] && (string)c["client_secret"] == (string)body["client_secret"]))
            {
                x.Reply(401, new JObject { ["error"] = "access_denied", ["error_description"] = "Unauthorized" });
                return true;
            }
            var token = new JObject { ["access_token"] = Guid.NewGuid().ToString("N"), ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = "participate:conversation manage:conversation" };
            Items("tokens").Add(new JObject(token) { ["client_id"] = body["client_id"] });
            x.Reply(200, token);
            return true;
        }

        void Keep(Exchange x, string cloudId, string targetKey, string target)
        {
            var id = NewGuid();
            Items("messages").Add(new JObject
            {
                ["id"] = id,
                ["cloudId"] = cloudId,
                [targetKey] = target,
                ["contentType"] = x.ContentType,
                ["body"] = x.Json() ?? x.Body
            });
            x.Reply(201, new JObject { ["id"] = id });
        }

        System.Collections.Generic.IEnumerable<JObject> InCloud(string collection, string cloudId) =>
            Items(collection).Where(i => i["cloudId"] == null || (string)i["cloudId"] == cloudId);

        static JObject Public(JObject item)
        {
            var copy = new JObject(item);
            copy.Remove("cloudId");
            copy.Remove("roster");
            return copy;
        }

        static bool NotFound(Exchange x, string message)
        {
            x.Reply(404, new JObject { ["message"] = message });
            return true;
        }

        public override JObject Add(string collection, JObject item)
        {
            if (item["id"] == null)
                item["id"] = collection == "clients" ? (JToken)Store.Next(Family).ToString() : NewGuid();
            return Store.Put(Collection(collection), "id", item);
        }
    }

    /// <summary>
    /// /api/v4 (ServerUrl http://127.0.0.1:port): GET teams/name/{team}/channels/name/{channel}, GET users/me,
    /// GET users/username/{name}, POST channels/direct, POST posts. Held: "mattermost/teams" ({id, name}),
    /// "mattermost/channels" ({id, team_id, name}), "mattermost/users" ({id, username, token}); the personal
    /// access token must be a held user's token, and that user is "me". Posts go to "mattermost/posts".
    /// </summary>
    public sealed class MattermostService : StandInService
    {
        public MattermostService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "mattermost";

        public override bool Handle(Exchange x)
        {
            if (!x.Path.StartsWith("/api/v4/"))
                return false;

            var s = x.Segments.Skip(2).ToArray();
            var me = x.Bearer == null ? null : Items("users").FirstOrDefault(u => (string)u["token"] == x.Bearer);
            if (me == null)
                return Error(x, 401, "api.context.session_expired.app_error", "Invalid or expired session, please login again.");

            if (x.Method == "GET" && s.Length == 6 && s[0] == "teams" && s[1] == "name" && s[3] == "channels" && s[4] == "name")
            {
                var team = Store.Find(Collection("teams"), "name", s[2]);
                if (team == null)
                    return Error(x, 404, "store.sql_team.get_by_name.app_error", "Unable to find the existing team.");
                var channel = Items("channels").FirstOrDefault(c => (string)c["team_id"] == (string)team["id"] && (string)c["name"] == s[5]);
                if (channel == null)
                    return Error(x, 404, "store.sql_channel.get_by_name.missing.app_error", "Channel does not exist.");
                x.Reply(200, channel);
            }
            else if (x.Method == "GET" && s.Length == 2 && s[0] == "users" && s[1] == "me")
            {
                x.Reply(200, Public(me));
            }
            else if (x.Method == "GET" && s.Length == 3 && s[0] == "users" && s[1] == "username")
            {
                var user = Store.Find(Collection("users"), "username", s[2], StringComparison.OrdinalIgnoreCase);
                if (user == null)
                    return Error(x, 404, "store.sql_user.get_by_username.app_error", "Unable to find an existing account matching your username for this team. This team may require an invite from the team owner to join.");
                x.Reply(200, Public(user));
            }
            else if (x.Method == "POST" && s.Length == 2 && s[0] == "channels" && s[1] == "direct")
            {
                var ids = (x.Json() as JArray)?.Select(t => (string)t).ToArray();
                if (ids == null || ids.Length != 2 || ids.Any(id => Store.Find(Collection("users"), "id", id) == null))
                    return Error(x, 400, "api.context.invalid_body_param.app_error", "Invalid or missing user_ids in request body.");
                var name = string.Join("__", ids.OrderBy(id => id, StringComparer.Ordinal));
                var channel = Store.Find(Collection("channels"), "name", name)
                              ?? Add("channels", new JObject { ["team_id"] = string.Empty, ["name"] = name, ["display_name"] = string.Empty, ["type"] = "D" });
                x.Reply(201, channel);
            }
            else if (x.Method == "POST" && s.Length == 1 && s[0] == "posts")
            {
                var body = x.Json() as JObject;
                // Any held channel is accepted, whoever "me" is. Mattermost itself refuses a post
                // to a channel the user has no permission to post in.
                if (body == null || Store.Find(Collection("channels"), "id", (string)body["channel_id"]) == null)
                    return Error(x, 400, "api.context.invalid_body_param.app_error", "Invalid or missing channel_id in request body.");
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var post = Add("posts", new JObject
                {
                    ["create_at"] = now,
                    ["update_at"] = now,
                    ["user_id"] = me["id"],
                    ["channel_id"] = body["channel_id"],
                    ["message"] = body["message"],
                    ["type"] = string.Empty,
                    ["props"] = body["props"]
                });
                x.Reply(201, post);
            }
            else
            {
                return Error(x, 404, "api.context.404.app_error", "Sorry, we could not find the page.");
            }
            return true;
        }

        public override JObject Add(string collection, JObject item)
        {
            if (item["id"] == null)
                item["id"] = Guid.NewGuid().ToString("N").Substring(0, 26);
            if (collection == "channels" && item["type"] == null)
                item["type"] = "O";
            return Store.Put(Collection(collection), "id", item);
        }

        static JObject Public(JObject user)
        {
            var copy = new JObject(user);
            copy.Remove("token");
            return copy;
        }

        static bool Error(Exchange x, int status, string id, string message)
        {
            x.Reply(status, new JObject
            {
                ["id"] = id,
                ["message"] = message,
                ["detailed_error"] = string.Empty,
                ["request_id"] = Guid.NewGuid().ToString("N").Substring(0, 26),
                ["status_code"] = status
            });
            return true;
        }
    }

    /// <summary>
    /// POST /v2/room/{room}/notification and POST /v2/user/{user}/message (ApiUrl http://127.0.0.1:port), 204 on
    /// success. Held: "hipchat/rooms" ({id, name}), "hipchat/users" ({id, name, mention_name, email}); a room is
    /// named by id or name, a user by id, email or @mention_name. Sent ones go to "hipchat/notifications" and
    /// "hipchat/messages". Errors: {error:{code, message, type}}.
    /// </summary>
    public sealed class HipChatService : StandInService
    {
        static readonly string[] Colours = { "yellow", "green", "red", "purple", "gray", "random" };

        public HipChatService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "hipchat";

        public override bool Handle(Exchange x)
        {
            var s = x.Segments;
            if (s.Length != 4 || s[0] != "v2" || x.Method != "POST")
                return false;
            var room = s[1] == "room" && s[3] == "notification";
            var user = s[1] == "user" && s[3] == "message";
            if (!room && !user)
                return false;

            if (x.Bearer == null)
                return Error(x, 401, "Authenticated requests only. See https://www.hipchat.com/docs/apiv2/auth for more information.", "Unauthorized");

            var target = room
                ? Items("rooms").FirstOrDefault(r => (string)r["id"] == s[2] || string.Equals((string)r["name"], s[2], StringComparison.OrdinalIgnoreCase))
                : Items("users").FirstOrDefault(u => (string)u["id"] == s[2] || string.Equals((string)u["email"], s[2], StringComparison.OrdinalIgnoreCase)
                                                     || "@" + (string)u["mention_name"] == s[2]);
            if (target == null)
                return Error(x, 404, room ? "Room not found" : "User not found", "Not Found");

            var body = x.Json() as JObject;
            var message = (string)body?["message"];
            if (string.IsNullOrEmpty(message) || message.Length > 10000)
                return Error(x, 400, "message: Message must be between 1 and 10000 characters", "Bad Request");
            var colour = (string)body["color"];
            if (room && colour != null && !Colours.Contains(colour))
                return Error(x, 400, "color: '" + colour + "' is not one of ['yellow', 'green', 'red', 'purple', 'gray', 'random']", "Bad Request");

            var kept = new JObject(body) { [room ? "room_id" : "user_id"] = target["id"] };
            Items(room ? "notifications" : "messages").Add(kept);
            x.Reply(204, null);
            return true;
        }

        static bool Error(Exchange x, int code, string message, string type)
        {
            x.Reply(code, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["type"] = type } });
            return true;
        }
    }

    /// <summary>
    /// POST /webhook/... or /webhookb2/... (the WebhookUrl): answers 200 "1" as a Teams incoming webhook does,
    /// and keeps the card in "teams/messages" ({path, message}).
    /// </summary>
    public sealed class TeamsService : StandInService
    {
        public TeamsService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "teams";

        public override bool Handle(Exchange x)
        {
            if (x.Method != "POST" || !(x.Path.StartsWith("/webhook/") || x.Path.StartsWith("/webhookb2/")))
                return false;

            var card = x.Json() as JObject;
            if (card == null)
                x.ReplyText(400, "Bad payload received by generic incoming webhook.", "text/plain; charset=utf-8");
            else if (card["text"] == null && card["summary"] == null && card["attachments"] == null)
                x.ReplyText(400, "Summary or Text is required.", "text/plain; charset=utf-8");
            else
            {
                Items("messages").Add(new JObject { ["path"] = x.Path, ["message"] = card });
                x.ReplyText(200, "1", "text/plain; charset=utf-8");
            }
            return true;
        }
    }
}
