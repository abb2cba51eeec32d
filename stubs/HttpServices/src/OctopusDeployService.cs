// Stand-in for the Octopus Deploy REST API the Octopus Deploy build event handler calls: spaces, projects, deployment
// process templates, feed packages, variable sets, channels, environments, machines, releases, build information,
// deployments, deployment templates, the dashboard, and server tasks whose state moves on each time they are read
// (Queued, Executing, then Success, or the end state the environment names). Everything answered comes from what it
// holds or was sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace HttpServices
{
    /// <summary>
    /// /api/... (OctopusDeployUrl http://127.0.0.1:port/api), with or without a /Spaces-N segment after /api (none means
    /// Spaces-1, which is there from the start). Held, by "octopus/{collection}", with "Id" given when missing:
    /// spaces {Name, Slug}; projects {Name} (a project gets an empty variable set "variableset-{Id}" and deployment
    /// process "deploymentprocess-{Id}"); deploymentprocesses {Id, Packages:[{StepName, NuGetPackageId, IsResolvable,
    /// NuGetFeedId, PackageId}]}; packages {FeedId, PackageId, Version}; variables {Id, Variables:[{Name, Value,
    /// IsEditable}]}; channels {ProjectId, Name}; environments {Name, and TaskState to make deployments to it end in
    /// that state, e.g. "Failed"}; machines {Name}. Kept: releases, buildinformation, deployments, tasks.
    /// Every item may carry SpaceId (default Spaces-1).
    /// </summary>
    public sealed class OctopusDeployService : StandInService
    {
        const string DefaultSpace = "Spaces-1";
        const int PageSize = 30;

        static readonly Dictionary<string, string> IdPrefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["spaces"] = "Spaces", ["projects"] = "Projects", ["channels"] = "Channels", ["environments"] = "Environments",
            ["machines"] = "Machines", ["releases"] = "Releases", ["deployments"] = "Deployments", ["tasks"] = "ServerTasks",
            ["buildinformation"] = "BuildInformation", ["packages"] = "Packages", ["deploymentprocesses"] = "deploymentprocess",
            ["variables"] = "variableset"
        };

        public OctopusDeployService(HttpServicesHost host) : base(host)
        {
        }

        public override string Family => "octopus";

        public override void Initialise()
        {
            Add("spaces", new JObject { ["Id"] = DefaultSpace, ["Name"] = "Default", ["Slug"] = "default", ["IsDefault"] = true });
        }

        public override JObject Add(string collection, JObject item)
        {
            if (item["Id"] == null)
            {
                var prefix = IdPrefixes.TryGetValue(collection, out var p) ? p : collection;
                string id;
                do id = prefix + "-" + Store.Next(Collection(collection));
                while (Store.Find(Collection(collection), "Id", id) != null);
                item["Id"] = id;
            }
            if (collection != "spaces" && item["SpaceId"] == null)
                item["SpaceId"] = DefaultSpace;
            if (collection == "projects")
            {
                item["DeploymentProcessId"] = item["DeploymentProcessId"] ?? "deploymentprocess-" + item["Id"];
                item["VariableSetId"] = item["VariableSetId"] ?? "variableset-" + item["Id"];
                if (Store.Find(Collection("deploymentprocesses"), "Id", (string)item["DeploymentProcessId"]) == null)
                    Add("deploymentprocesses", new JObject { ["Id"] = item["DeploymentProcessId"], ["ProjectId"] = item["Id"], ["SpaceId"] = item["SpaceId"], ["Packages"] = new JArray() });
                if (Store.Find(Collection("variables"), "Id", (string)item["VariableSetId"]) == null)
                    Add("variables", new JObject { ["Id"] = item["VariableSetId"], ["OwnerId"] = item["Id"], ["SpaceId"] = item["SpaceId"], ["Version"] = 0, ["Variables"] = new JArray() });
            }
            return Store.Put(Collection(collection), "Id", item);
        }

        public override bool Handle(Exchange x)
        {
            var s = x.Segments;
            if (s.Length < 2 || s[0] != "api" || s[1] == "v4" || s[1] == "chat.postMessage")
                return false;

            // Any non-empty X-Octopus-ApiKey value is accepted here, unlike Octopus Server, which
            // checks the key against a user's API keys and refuses unknown ones.
            if (string.IsNullOrEmpty(x.Header("X-Octopus-ApiKey")))
                return Error(x, 401, "You must be logged in to perform this action. Please provide a valid API key or log in again.");

            if (x.Method == "GET" && s.Length == 3 && s[1] == "spaces" && s[2] == "all")
            {
                x.Reply(200, new JArray(Items("spaces").ToArray()));
                return true;
            }

            var space = s[1].StartsWith("Spaces-") ? s[1] : DefaultSpace;
            var r = s.Skip(s[1].StartsWith("Spaces-") ? 2 : 1).ToArray();
            if (Store.Find(Collection("spaces"), "Id", space) == null)
                return Error(x, 404, "The resource '" + space + "' was not found.");

            if (x.Method == "GET" && Route(r, "projects", "all"))
                x.Reply(200, new JArray(InSpace("projects", space).ToArray()));
            else if (x.Method == "GET" && Route(r, "deploymentprocesses", null, "template"))
                Reply(x, InSpace("deploymentprocesses", space).Where(i => (string)i["Id"] == r[1]).Select(i => new JObject { ["Packages"] = i["Packages"] ?? new JArray() }).FirstOrDefault(), r[1]);
            else if (x.Method == "GET" && Route(r, "feeds", null, "packages"))
                FeedPackages(x, space, r[1]);
            else if (x.Method == "GET" && Route(r, "projects", null, "releases", null))
                Reply(x, InSpace("releases", space).FirstOrDefault(i => (string)i["ProjectId"] == r[1] && (string)i["Version"] == r[3]), r[3]);
            else if (x.Method == "GET" && Route(r, "projects", null, "releases"))
                Page(x, InSpace("releases", space).Where(i => (string)i["ProjectId"] == r[1]).Reverse());
            else if (x.Method == "GET" && Route(r, "projects", null, "channels"))
                Page(x, InSpace("channels", space).Where(i => (string)i["ProjectId"] == r[1]));
            else if (x.Method == "GET" && Route(r, "environments"))
                Page(x, InSpace("environments", space));
            else if (x.Method == "GET" && Route(r, "machines"))
                Page(x, InSpace("machines", space));
            else if (x.Method == "GET" && Route(r, "releases", null, "deployments", "template"))
                DeploymentTemplate(x, space, r[1]);
            else if (x.Method == "GET" && Route(r, "dashboard"))
                Dashboard(x, space);
            else if (x.Method == "GET" && Route(r, "variables", null))
                Reply(x, InSpace("variables", space).FirstOrDefault(i => (string)i["Id"] == r[1]), r[1]);
            else if (x.Method == "POST" && Route(r, "variables", null) && "PUT".Equals(x.Header("X-HTTP-Method-Override"), StringComparison.OrdinalIgnoreCase)
                     || x.Method == "PUT" && Route(r, "variables", null))
                PutVariables(x, space, r[1]);
            else if (x.Method == "POST" && Route(r, "build-information"))
                CreateBuildInformation(x, space);
            else if (x.Method == "POST" && Route(r, "releases"))
                CreateRelease(x, space);
            else if (x.Method == "POST" && Route(r, "deployments"))
                CreateDeployment(x, space);
            else if (x.Method == "GET" && Route(r, "tasks", null, "details"))
                TaskDetails(x, space, r[1]);
            else
                return Error(x, 404, "The resource you requested was not found.");
            return true;
        }

        void FeedPackages(Exchange x, string space, string feedId)
        {
            var ids = (x.Query["packageIds"] ?? x.Query["packageId"] ?? string.Empty).Split(',');
            var packages = InSpace("packages", space)
                .Where(p => (string)p["FeedId"] == feedId && ids.Contains((string)p["PackageId"], StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(p => (string)p["Version"], VersionComparer.Instance)
                .Select(p => new JObject { ["Id"] = p["PackageId"] + "." + p["Version"], ["PackageId"] = p["PackageId"], ["Version"] = p["Version"], ["FeedId"] = feedId });
            x.Reply(200, new JArray(packages.ToArray()));
        }

        void DeploymentTemplate(Exchange x, string space, string releaseId)
        {
            var release = InSpace("releases", space).FirstOrDefault(i => (string)i["Id"] == releaseId);
            if (release == null)
            {
                Error(x, 404, "The resource '" + releaseId + "' was not found.");
                return;
            }
            var environments = InSpace("environments", space).Select(e => new JObject { ["Id"] = e["Id"], ["Name"] = e["Name"] });
            // PromoteTo lists every environment in the space, whatever the release or project;
            // Octopus Server lists only the environments the release's lifecycle lets it be
            // deployed to next.
            x.Reply(200, new JObject { ["IsDeploymentProcessModified"] = false, ["PromoteTo"] = new JArray(environments.ToArray()), ["TenantPromotions"] = new JArray() });
        }

        void Dashboard(Exchange x, string space)
        {
            var items = InSpace("deployments", space)
                .GroupBy(d => (string)d["ProjectId"] + "|" + (string)d["EnvironmentId"])
                .Select(g => g.Last())
                .Select(d =>
                {
                    var task = Store.Find(Collection("tasks"), "Id", (string)d["TaskId"]);
                    var release = Store.Find(Collection("releases"), "Id", (string)d["ReleaseId"]);
                    return new JObject
                    {
                        ["Id"] = "DashboardItems-" + d["Id"],
                        ["ProjectId"] = d["ProjectId"],
                        ["EnvironmentId"] = d["EnvironmentId"],
                        ["ReleaseId"] = d["ReleaseId"],
                        ["DeploymentId"] = d["Id"],
                        ["TaskId"] = d["TaskId"],
                        ["ChannelId"] = release?["ChannelId"],
                        ["ReleaseVersion"] = release?["Version"],
                        ["State"] = task?["State"],
                        ["IsCurrent"] = true,
                        ["Created"] = d["Created"]
                    };
                });
            x.Reply(200, new JObject
            {
                ["Projects"] = new JArray(InSpace("projects", space).Select(p => new JObject { ["Id"] = p["Id"], ["Name"] = p["Name"] }).ToArray()),
                ["Environments"] = new JArray(InSpace("environments", space).Select(e => new JObject { ["Id"] = e["Id"], ["Name"] = e["Name"] }).ToArray()),
                ["Items"] = new JArray(items.ToArray())
            });
        }

        void PutVariables(Exchange x, string space, string id)
        {
            var existing = InSpace("variables", space).FirstOrDefault(i => (string)i["Id"] == id);
            var body = x.Json() as JObject;
            if (existing == null)
            {
                Error(x, 404, "The resource '" + id + "' was not found.");
                return;
            }
            if (body == null || !(body["Variables"] is JArray))
            {
                Error(x, 400, "There was a problem with your request.", "The variable set document is not valid.");
                return;
            }
            if ((int?)body["Version"] != null && (int?)body["Version"] != (int?)existing["Version"])
            {
                Error(x, 400, "There was a problem with your request.", "The variables have been modified by another user since you loaded them.");
                return;
            }
            body["Id"] = id;
            body["SpaceId"] = space;
            body["Version"] = ((int?)existing["Version"] ?? 0) + 1;
            foreach (var variable in ((JArray)body["Variables"]).OfType<JObject>().Where(v => v["Id"] == null))
                variable["Id"] = NewGuid();
            Store.Put(Collection("variables"), "Id", body);
            x.Reply(200, body);
        }

        void CreateBuildInformation(Exchange x, string space)
        {
            var body = x.Json() as JObject ?? new JObject();
            var packageId = (string)body["PackageId"];
            var version = (string)body["Version"];
            if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(version) || !(body["OctopusBuildInformation"] is JObject))
            {
                Error(x, 400, "There was a problem with your request.", "PackageId, Version and OctopusBuildInformation are required.");
                return;
            }
            var existing = InSpace("buildinformation", space).FirstOrDefault(i => (string)i["PackageId"] == packageId && (string)i["Version"] == version);
            var mode = (string)body["OverwriteMode"] ?? "FailIfExists";
            if (existing != null && mode == "FailIfExists")
            {
                Error(x, 400, "There was a problem with your request.", "Build information for package '" + packageId + "' version '" + version + "' already exists.");
                return;
            }
            if (existing != null && mode == "IgnoreIfExists")
            {
                x.Reply(201, existing);
                return;
            }
            var information = (JObject)body["OctopusBuildInformation"];
            var item = new JObject(information)
            {
                ["Id"] = existing?["Id"],
                ["SpaceId"] = space,
                ["PackageId"] = packageId,
                ["Version"] = version,
                ["Created"] = Iso(DateTime.UtcNow)
            };
            if (existing == null)
                item.Remove("Id");
            x.Reply(201, Add("buildinformation", item));
        }

        void CreateRelease(Exchange x, string space)
        {
            var body = x.Json() as JObject ?? new JObject();
            var project = InSpace("projects", space).FirstOrDefault(p => (string)p["Id"] == (string)body["ProjectId"]);
            var version = (string)body["Version"];
            if (project == null)
            {
                Error(x, 400, "There was a problem with your request.", "The project '" + body["ProjectId"] + "' was not found.");
                return;
            }
            if (string.IsNullOrWhiteSpace(version) || !VersionComparer.IsVersion(version))
            {
                Error(x, 400, "There was a problem with your request.", "The version '" + version + "' is not a valid version number.");
                return;
            }
            if (InSpace("releases", space).Any(i => (string)i["ProjectId"] == (string)project["Id"] && (string)i["Version"] == version))
            {
                Error(x, 400, "There was a problem with your request.", "A release with the version number '" + version + "' already exists.");
                return;
            }
            var channelId = (string)body["ChannelId"];
            if (string.IsNullOrEmpty(channelId))
                channelId = (string)InSpace("channels", space).FirstOrDefault(c => (string)c["ProjectId"] == (string)project["Id"])?["Id"];
            else if (!InSpace("channels", space).Any(c => (string)c["Id"] == channelId))
            {
                Error(x, 400, "There was a problem with your request.", "The channel '" + channelId + "' was not found.");
                return;
            }
            var release = Add("releases", new JObject
            {
                ["SpaceId"] = space,
                ["ProjectId"] = project["Id"],
                ["ChannelId"] = channelId,
                ["Version"] = version,
                ["ReleaseNotes"] = body["ReleaseNotes"],
                ["SelectedPackages"] = body["SelectedPackages"] ?? new JArray(),
                ["Assembled"] = Iso(DateTime.UtcNow)
            });
            x.Reply(201, release);
        }

        void CreateDeployment(Exchange x, string space)
        {
            var body = x.Json() as JObject ?? new JObject();
            var release = InSpace("releases", space).FirstOrDefault(i => (string)i["Id"] == (string)body["ReleaseId"]);
            var environment = InSpace("environments", space).FirstOrDefault(i => (string)i["Id"] == (string)body["EnvironmentId"]);
            if (release == null || environment == null)
            {
                Error(x, 400, "There was a problem with your request.", release == null ? "The release '" + body["ReleaseId"] + "' was not found." : "The environment '" + body["EnvironmentId"] + "' was not found.");
                return;
            }
            var machines = (body["SpecificMachineIds"] as JArray)?.Select(m => (string)m).ToList() ?? new List<string>();
            var unknown = machines.Where(m => !InSpace("machines", space).Any(i => (string)i["Id"] == m)).ToList();
            if (unknown.Count > 0)
            {
                Error(x, 400, "There was a problem with your request.", "The machines " + string.Join(", ", unknown) + " were not found.");
                return;
            }
            var project = Store.Find(Collection("projects"), "Id", (string)release["ProjectId"]);
            var now = Iso(DateTime.UtcNow);
            var task = Add("tasks", new JObject
            {
                ["SpaceId"] = space,
                ["Name"] = "Deploy",
                ["Description"] = "Deploy " + project?["Name"] + " release " + release["Version"] + " to " + environment["Name"],
                ["State"] = "Queued",
                ["EndState"] = environment["TaskState"] ?? "Success",
                ["QueueTime"] = now,
                ["StartTime"] = null,
                ["LastUpdatedTime"] = now,
                ["CompletedTime"] = null
            });
            var deployment = Add("deployments", new JObject
            {
                ["SpaceId"] = space,
                ["ReleaseId"] = release["Id"],
                ["EnvironmentId"] = environment["Id"],
                ["ProjectId"] = release["ProjectId"],
                ["ChannelId"] = release["ChannelId"],
                ["TaskId"] = task["Id"],
                ["ForcePackageDownload"] = body["ForcePackageDownload"] ?? false,
                ["ForcePackageRedeployment"] = body["ForcePackageRedeployment"] ?? false,
                ["SpecificMachineIds"] = new JArray(machines.ToArray()),
                ["Name"] = "Deploy to " + environment["Name"],
                ["Created"] = now
            });
            task["Arguments"] = new JObject { ["DeploymentId"] = deployment["Id"] };
            x.Reply(201, deployment);
        }

        /// <summary>
        /// Each read moves the task on: Queued, then Executing, then its end state.
        /// </summary>
        void TaskDetails(Exchange x, string space, string id)
        {
            var task = InSpace("tasks", space).FirstOrDefault(i => (string)i["Id"] == id);
            if (task == null)
            {
                Error(x, 404, "The resource '" + id + "' was not found.");
                return;
            }
            var now = DateTime.UtcNow;
            // In this stub a task moves on only when its details are read: the first read turns
            // Queued into Executing and the second sets the end state. On Octopus Server a task
            // runs on the server and changes state whether or not anyone reads it.
            if ((string)task["State"] == "Queued")
            {
                task["State"] = "Executing";
                task["StartTime"] = Iso(now);
            }
            else if ((string)task["State"] == "Executing")
            {
                task["State"] = task["EndState"];
                task["CompletedTime"] = Iso(now);
            }
            task["LastUpdatedTime"] = Iso(now);

            var state = (string)task["State"];
            var completed = state != "Queued" && state != "Executing" && state != "Cancelling";
            var success = state == "Success";
            var started = task["StartTime"].Type == JTokenType.Null ? (DateTime?)null : DateTime.Parse((string)task["StartTime"]).ToUniversalTime();
            var duration = started == null ? TimeSpan.Zero : now - started.Value;
            var step = new JObject
            {
                ["Id"] = "ServerTasks-step-" + id,
                ["Name"] = "Step 1: Deploy",
                ["Status"] = completed ? (success ? "Success" : state) : (state == "Executing" ? "Running" : "Pending"),
                ["ShowAtSummaryLevel"] = true,
                ["LogElements"] = new JArray(),
                ["Children"] = new JArray()
            };
            var log = new JArray(new JObject { ["Category"] = "Info", ["OccurredAt"] = task["QueueTime"], ["MessageText"] = "Task queued", ["Detail"] = null });
            if (started != null)
                log.Add(new JObject { ["Category"] = "Info", ["OccurredAt"] = task["StartTime"], ["MessageText"] = "Deploying " + task["Description"], ["Detail"] = null });
            if (completed)
                log.Add(new JObject
                {
                    ["Category"] = success ? "Info" : "Error",
                    ["OccurredAt"] = task["CompletedTime"],
                    ["MessageText"] = success ? "Deployment completed" : "The deployment failed: " + state,
                    ["Detail"] = null
                });
            var taskJson = new JObject
            {
                ["Id"] = id,
                ["SpaceId"] = space,
                ["Name"] = task["Name"],
                ["Description"] = task["Description"],
                ["Arguments"] = task["Arguments"],
                ["State"] = state,
                ["Completed"] = completed ? "just now" : null,
                ["QueueTime"] = task["QueueTime"],
                ["StartTime"] = task["StartTime"],
                ["LastUpdatedTime"] = task["LastUpdatedTime"],
                ["CompletedTime"] = task["CompletedTime"],
                ["Duration"] = duration.TotalSeconds < 60 ? (int)duration.TotalSeconds + " seconds" : (int)duration.TotalMinutes + " minutes",
                ["ErrorMessage"] = completed && !success ? "The deployment failed: " + state : string.Empty,
                ["HasBeenPickedUpByProcessor"] = started != null,
                ["IsCompleted"] = completed,
                ["FinishedSuccessfully"] = success,
                ["HasPendingInterruptions"] = false,
                ["CanRerun"] = completed,
                ["HasWarningsOrErrors"] = completed && !success
            };
            x.Reply(200, new JObject
            {
                ["Task"] = taskJson,
                ["Progress"] = new JObject { ["ProgressPercentage"] = completed ? 100 : 50, ["EstimatedTimeRemaining"] = completed ? string.Empty : "1 second" },
                ["ActivityLogs"] = new JArray(new JObject
                {
                    ["Id"] = "ServerTasks-log-" + id,
                    ["Name"] = task["Description"],
                    ["Status"] = step["Status"],
                    ["ShowAtSummaryLevel"] = true,
                    ["LogElements"] = log,
                    ["Children"] = new JArray(step)
                })
            });
        }

        /// <summary>
        /// A page of ?skip= (and ?take=, 30 by default) items, as Octopus answers lists.
        /// </summary>
        static void Page(Exchange x, IEnumerable<JObject> all)
        {
            var list = all.ToList();
            int.TryParse(x.Query["skip"], out var skip);
            if (!int.TryParse(x.Query["take"], out var take) || take <= 0)
                take = PageSize;
            // ItemType is always "Item" here, where Octopus Server names the type of resource in
            // the list, such as "Environment".
            x.Reply(200, new JObject
            {
                ["ItemType"] = "Item",
                ["TotalResults"] = list.Count,
                ["ItemsPerPage"] = take,
                ["NumberOfPages"] = (list.Count + take - 1) / take,
                ["LastPageNumber"] = Math.Max(0, (list.Count + take - 1) / take - 1),
                ["Items"] = new JArray(list.Skip(skip).Take(take).ToArray())
            });
        }

        static bool Route(string[] r, params string[] parts) =>
            r.Length == parts.Length && parts.Select((p, i) => p == null || string.Equals(p, r[i], StringComparison.OrdinalIgnoreCase)).All(b => b);

        IEnumerable<JObject> InSpace(string collection, string space) => Items(collection).Where(i => (string)i["SpaceId"] == space);

        static void Reply(Exchange x, JObject item, string id)
        {
            if (item == null)
                Error(x, 404, "The resource '" + id + "' was not found.");
            else
                x.Reply(200, item);
        }

        static bool Error(Exchange x, int status, string message, params string[] errors)
        {
            x.Reply(status, new JObject { ["ErrorMessage"] = message, ["Errors"] = new JArray(errors.Cast<object>().ToArray()) });
            return true;
        }
    }

    /// <summary>
    /// Orders version numbers as NuGet does for the plain forms used here: numeric parts, then a release above its
    /// pre-releases.
    /// </summary>
    sealed class VersionComparer : IComparer<string>
    {
        public static readonly VersionComparer Instance = new VersionComparer();

        public static bool IsVersion(string version) => Parse(version).Item1.All(p => p >= 0);

        public int Compare(string a, string b)
        {
            var x = Parse(a);
            var y = Parse(b);
            for (var i = 0; i < Math.Max(x.Item1.Length, y.Item1.Length); i++)
            {
                var compared = (i < x.Item1.Length ? x.Item1[i] : 0).CompareTo(i < y.Item1.Length ? y.Item1[i] : 0);
                if (compared != 0)
                    return compared;
            }
            if (x.Item2 == y.Item2)
                return 0;
            if (x.Item2 == null)
                return 1;
            if (y.Item2 == null)
                return -1;
            // The pre-release part is compared here as one whole string, ignoring case, so
            // "beta.10" sorts below "beta.2" because '1' comes before '2'. NuGet follows SemVer
            // 2.0, which splits pre-release labels at dots and compares numeric labels as numbers,
            // so it puts "beta.10" above "beta.2".
            return string.Compare(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        }

        static Tuple<int[], string> Parse(string version)
        {
            var text = (version ?? string.Empty).Split('+')[0];
            var dash = text.IndexOf('-');
            var numbers = (dash < 0 ? text : text.Substring(0, dash)).Split('.').Select(n => int.TryParse(n, out var v) ? v : -1).ToArray();
            return Tuple.Create(numbers, dash < 0 ? null : text.Substring(dash + 1));
        }
    }
}
