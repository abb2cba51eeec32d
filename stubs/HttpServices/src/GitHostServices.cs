// Stand-in for the git hosts the build event handlers call: GitHub's REST API (commit statuses, pull requests,
// releases, release assets and their upload, tag refs) and Bitbucket Server's build status API. Each keeps what it
// is sent, gives ids, and answers later reads from what it holds, with the hosts' own status codes and error shapes.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace HttpServices
{
    /// <summary>
    /// /repos/{owner}/{repo}/... (GitHubUrl http://127.0.0.1:port): POST statuses/{sha}, GET pulls/{n}, POST releases,
    /// GET releases/tags/{tag}, PATCH and DELETE releases/{id}, GET and POST releases/{id}/assets (the upload_url of a
    /// release points here), DELETE releases/assets/{id}, DELETE git/refs/tags/{tag}. Held: "github/pulls"
    /// ({repo:"owner/repo", number, head:{label, ref, sha}, base:{...}}); kept: "github/statuses", "github/releases",
    /// "github/assets", "github/refs" (a published release makes its tag).
    /// </summary>
    public sealed class GitHubService : StandInService
    {
        public GitHubService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "github";

        public override bool Handle(Exchange x)
        {
            var s = x.Segments;
            if (s.Length < 4 || s[0] != "repos")
                return false;

            var repo = s[1] + "/" + s[2];
            var r = s.Skip(3).ToArray();
            // Any Authorization header lets a write through here, whatever its value, whereas
            // GitHub checks the token and answers 401 when it is not valid.
            if (x.Method != "GET" && x.Header("Authorization") == null)
            {
                x.Reply(401, new JObject { ["message"] = "Requires authentication", ["documentation_url"] = "https://docs.github.com/rest" });
                return true;
            }

            if (x.Method == "POST" && r.Length == 2 && r[0] == "statuses")
                PostStatus(x, repo, r[1]);
            else if (x.Method == "GET" && r.Length == 2 && r[0] == "pulls")
                Reply(x, 200, OfRepo("pulls", repo).FirstOrDefault(p => (string)p["number"] == r[1]));
            else if (x.Method == "POST" && r.Length == 1 && r[0] == "releases")
                CreateRelease(x, repo);
            else if (x.Method == "GET" && r.Length >= 3 && r[0] == "releases" && r[1] == "tags")
                Reply(x, 200, Release(repo, OfRepo("releases", repo).FirstOrDefault(i => (string)i["tag_name"] == string.Join("/", r.Skip(2)))));
            else if (x.Method == "DELETE" && r.Length == 3 && r[0] == "releases" && r[1] == "assets")
                Delete(x, "assets", OfRepo("assets", repo).FirstOrDefault(a => (string)a["id"] == r[2]));
            else if (x.Method == "PATCH" && r.Length == 2 && r[0] == "releases")
                UpdateRelease(x, repo, FindRelease(repo, r[1]));
            else if (x.Method == "DELETE" && r.Length == 2 && r[0] == "releases")
                DeleteRelease(x, FindRelease(repo, r[1]));
            else if (x.Method == "GET" && r.Length == 3 && r[0] == "releases" && r[2] == "assets")
                ListAssets(x, repo, FindRelease(repo, r[1]));
            else if (x.Method == "POST" && r.Length == 3 && r[0] == "releases" && r[2] == "assets")
                UploadAsset(x, repo, FindRelease(repo, r[1]));
            else if (x.Method == "DELETE" && r.Length >= 4 && r[0] == "git" && r[1] == "refs" && r[2] == "tags")
                DeleteRef(x, repo, "refs/tags/" + string.Join("/", r.Skip(3)));
            else
                Reply(x, 200, null);
            return true;
        }

        void PostStatus(Exchange x, string repo, string sha)
        {
            var body = x.Json() as JObject ?? new JObject();
            var state = (string)body["state"];
            if (!new[] { "pending", "success", "error", "failure" }.Contains(state))
            {
                Invalid(x, "Status", "custom", "state", "state is not included in the list");
                return;
            }
            if (((string)body["description"] ?? string.Empty).Length > 140)
            {
                Invalid(x, "Status", "custom", "description", "description is too long (maximum is 140 characters)");
                return;
            }
            var id = Store.Next(Family);
            var now = Iso(DateTime.UtcNow);
            var status = new JObject
            {
                ["url"] = Host.BaseUrl + "/repos/" + repo + "/statuses/" + sha,
                ["id"] = id,
                ["state"] = state,
                ["description"] = body["description"],
                ["target_url"] = body["target_url"],
                ["context"] = body["context"] ?? "default",
                ["created_at"] = now,
                ["updated_at"] = now
            };
            Items("statuses").Add(new JObject(status) { ["repo"] = repo, ["sha"] = sha });
            x.Reply(201, status);
        }

        void CreateRelease(Exchange x, string repo)
        {
            var body = x.Json() as JObject ?? new JObject();
            var tag = (string)body["tag_name"];
            if (string.IsNullOrEmpty(tag))
            {
                Invalid(x, "Release", "missing_field", "tag_name", null);
                return;
            }
            if (OfRepo("releases", repo).Any(i => (string)i["tag_name"] == tag))
            {
                Invalid(x, "Release", "already_exists", "tag_name", null);
                return;
            }
            var id = Store.Next(Family);
            var now = Iso(DateTime.UtcNow);
            // When no target_commitish is sent, this stub uses "main", while GitHub uses the
            // repository's default branch.
            var release = new JObject
            {
                ["repo"] = repo,
                ["url"] = Host.BaseUrl + "/repos/" + repo + "/releases/" + id,
                ["assets_url"] = Host.BaseUrl + "/repos/" + repo + "/releases/" + id + "/assets",
                ["upload_url"] = Host.BaseUrl + "/repos/" + repo + "/releases/" + id + "/assets{?name,label}",
                ["id"] = id,
                ["tag_name"] = tag,
                ["target_commitish"] = body["target_commitish"] ?? "main",
                ["name"] = body["name"],
                ["body"] = body["body"],
                ["draft"] = body["draft"] ?? false,
                ["prerelease"] = body["prerelease"] ?? false,
                ["created_at"] = now,
                ["published_at"] = (bool)(body["draft"] ?? false) ? null : now
            };
            Items("releases").Add(release);
            MakeTag(repo, release);
            x.Reply(201, Release(repo, release));
        }

        void UpdateRelease(Exchange x, string repo, JObject release)
        {
            if (release == null)
            {
                Reply(x, 200, null);
                return;
            }
            var body = x.Json() as JObject ?? new JObject();
            var tag = (string)body["tag_name"];
            if (tag != null && OfRepo("releases", repo).Any(i => i != release && (string)i["tag_name"] == tag))
            {
                Invalid(x, "Release", "already_exists", "tag_name", null);
                return;
            }
            foreach (var field in new[] { "tag_name", "target_commitish", "name", "body", "draft", "prerelease" })
                if (body[field] != null)
                    release[field] = body[field];
            if (!(bool)release["draft"] && release["published_at"].Type == JTokenType.Null)
                release["published_at"] = Iso(DateTime.UtcNow);
            MakeTag(repo, release);
            x.Reply(200, Release(repo, release));
        }

        void DeleteRelease(Exchange x, JObject release)
        {
            if (release != null)
                Items("assets").RemoveAll(a => (string)a["release_id"] == (string)release["id"]);
            Delete(x, "releases", release);
        }

        /// <summary>
        /// Every asset of the release comes back in one array, with no paging, unlike GitHub, which
        /// pages this list.
        /// </summary>
        void ListAssets(Exchange x, string repo, JObject release)
        {
            if (release == null)
                Reply(x, 200, null);
            else
                x.Reply(200, new JArray(Assets(repo, release).ToArray()));
        }

        void UploadAsset(Exchange x, string repo, JObject release)
        {
            if (release == null)
            {
                Reply(x, 200, null);
                return;
            }
            var name = x.Query["name"];
            if (string.IsNullOrEmpty(name))
            {
                Invalid(x, "ReleaseAsset", "missing_field", "name", null);
                return;
            }
            if (Assets(repo, release).Any(a => (string)a["name"] == name))
            {
                Invalid(x, "ReleaseAsset", "already_exists", "name", null);
                return;
            }
            var id = Store.Next(Family);
            var now = Iso(DateTime.UtcNow);
            var asset = new JObject
            {
                ["repo"] = repo,
                ["release_id"] = release["id"],
                ["url"] = Host.BaseUrl + "/repos/" + repo + "/releases/assets/" + id,
                ["id"] = id,
                ["name"] = name,
                ["label"] = x.Query["label"],
                ["content_type"] = x.ContentType,
                ["state"] = "uploaded",
                ["size"] = x.BodyBytes.Length,
                ["download_count"] = 0,
                ["created_at"] = now,
                ["updated_at"] = now,
                ["browser_download_url"] = Host.BaseUrl + "/" + repo + "/releases/download/" + release["tag_name"] + "/" + name
            };
            Items("assets").Add(asset);
            x.Reply(201, Public(asset));
        }

        void DeleteRef(Exchange x, string repo, string name)
        {
            var reference = OfRepo("refs", repo).FirstOrDefault(i => (string)i["ref"] == name);
            if (reference == null)
            {
                x.Reply(422, new JObject { ["message"] = "Reference does not exist", ["documentation_url"] = "https://docs.github.com/rest/git/refs#delete-a-reference" });
                return;
            }
            Items("refs").Remove(reference);
            x.Reply(204, null);
        }

        /// <summary>
        /// A published release whose tag does not exist yet makes the tag, as GitHub does.
        /// </summary>
        void MakeTag(string repo, JObject release)
        {
            var name = "refs/tags/" + release["tag_name"];
            if ((bool)release["draft"] || OfRepo("refs", repo).Any(i => (string)i["ref"] == name))
                return;
            // The tag's object sha is whatever target_commitish holds, even a branch name, whereas
            // a git tag ref on GitHub points at a commit sha.
            Items("refs").Add(new JObject
            {
                ["repo"] = repo,
                ["ref"] = name,
                ["url"] = Host.BaseUrl + "/repos/" + repo + "/git/" + name,
                ["object"] = new JObject { ["type"] = "commit", ["sha"] = release["target_commitish"] }
            });
        }

        void Delete(Exchange x, string collection, JObject item)
        {
            if (item == null)
            {
                Reply(x, 200, null);
                return;
            }
            Items(collection).Remove(item);
            x.Reply(204, null);
        }

        JObject FindRelease(string repo, string id) => OfRepo("releases", repo).FirstOrDefault(i => (string)i["id"] == id);

        System.Collections.Generic.IEnumerable<JObject> OfRepo(string collection, string repo) =>
            Items(collection).Where(i => string.Equals((string)i["repo"], repo, StringComparison.OrdinalIgnoreCase));

        System.Collections.Generic.IEnumerable<JObject> Assets(string repo, JObject release) =>
            OfRepo("assets", repo).Where(a => (string)a["release_id"] == (string)release["id"]).Select(Public);

        JObject Release(string repo, JObject release)
        {
            if (release == null)
                return null;
            var copy = Public(release);
            copy["assets"] = new JArray(Assets(repo, release).ToArray());
            return copy;
        }

        static JObject Public(JObject item)
        {
            var copy = new JObject(item);
            copy.Remove("repo");
            copy.Remove("release_id");
            return copy;
        }

        /// <summary>
        /// Answers with the item, or with GitHub's 404 when there is none.
        /// </summary>
        static void Reply(Exchange x, int status, JObject item)
        {
            if (item == null)
                x.Reply(404, new JObject { ["message"] = "Not Found", ["documentation_url"] = "https://docs.github.com/rest" });
            else
                x.Reply(status, item["repo"] != null ? Public(item) : item);
        }

        static void Invalid(Exchange x, string resource, string code, string field, string message)
        {
            var error = new JObject { ["resource"] = resource, ["code"] = code, ["field"] = field };
            if (message != null)
                error["message"] = message;
            x.Reply(422, new JObject
            {
                ["message"] = "Validation Failed",
                ["errors"] = new JArray(error),
                ["documentation_url"] = "https://docs.github.com/rest"
            });
        }

        public override JObject Add(string collection, JObject item)
        {
            if (item["id"] == null)
                item["id"] = Store.Next(Family);
            if (collection == "pulls" && item["number"] == null)
                item["number"] = Store.Next(Family);
            return Store.Put(Collection(collection), "id", item);
        }
    }

    /// <summary>
    /// POST /rest/build-status/1.0/commits/{sha} (StashUrl http://127.0.0.1:port) with basic authentication: 204, the
    /// status kept in "bitbucket/statuses" (one per commit and key, as Bitbucket Server keeps them).
    /// </summary>
    public sealed class BitbucketServerService : StandInService
    {
        public BitbucketServerService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "bitbucket";

        public override bool Handle(Exchange x)
        {
            var s = x.Segments;
            if (x.Method != "POST" || s.Length != 5 || s[0] != "rest" || s[1] != "build-status" || s[2] != "1.0" || s[3] != "commits")
                return false;

            var authorization = x.Header("Authorization");
            // Only the "Basic " prefix is looked at, so any user name and password pass here,
            // unlike Bitbucket Server, which checks the credentials and answers 401 when they are
            // wrong.
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return Error(x, 401, null, "Authentication failed. Please check your credentials and try again.",
                    "com.atlassian.bitbucket.auth.IncorrectPasswordAuthenticationException");

            var body = x.Json() as JObject;
            if (body == null)
                return Error(x, 400, null, "The request body is not valid JSON.", null);
            if (!new[] { "INPROGRESS", "SUCCESSFUL", "FAILED" }.Contains((string)body["state"]))
                return Error(x, 400, "state", "The state must be one of INPROGRESS, SUCCESSFUL or FAILED.", null);
            foreach (var field in new[] { "key", "url" })
                if (string.IsNullOrWhiteSpace((string)body[field]))
                    return Error(x, 400, field, "The " + field + " is required.", null);
            if (((string)body["description"] ?? string.Empty).Length > 255)
                return Error(x, 400, "description", "The description must be 255 characters or fewer.", null);

            var statuses = Items("statuses");
            statuses.RemoveAll(i => (string)i["commit"] == s[4] && (string)i["key"] == (string)body["key"]);
            statuses.Add(new JObject(body) { ["commit"] = s[4], ["dateAdded"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            x.Reply(204, null);
            return true;
        }

        static bool Error(Exchange x, int status, string context, string message, string exceptionName)
        {
            x.Reply(status, new JObject { ["errors"] = new JArray(new JObject { ["context"] = context, ["message"] = message, ["exceptionName"] = exceptionName }) });
            return true;
        }
    }
}
