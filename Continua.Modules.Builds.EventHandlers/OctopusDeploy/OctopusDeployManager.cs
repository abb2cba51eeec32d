/*
 * Wraps the Octopus Deploy REST API for builds. It turns space, project, channel, environment and
 * machine names into ids, picks package versions, updates project variables, posts build
 * information, creates and deploys releases, and reads deployment task progress. SetUpClient must
 * run before any request, and SetSpace after it, because every request uses the shared RestClient,
 * the stored API key header and, apart from the spaces list, the space route prefix. HTTP failures
 * and server error messages are not thrown; they are recorded in Messages and null is returned.
 * CheckClientSetUp empties Messages at the start of most calls, so read them after each call.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;
using Continua.Shared.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy
{
    /// <summary>
    /// One instance holds one client, one key and one space route, so it talks to a single server
    /// and space at a time. Messages is shared by every call made on it.
    /// </summary>
    public class OctopusDeployManager : IOctopusDeployManager
    {
        /// <summary>
        /// Created by SetUpClient and null until then; CheckClientSetUp turns a null client into an
        /// exception. The one client is reused for every request, so its base URL is put in front
        /// of each Resource path built below.
        /// </summary>
        private RestClient _client;

        /// <summary>
        /// Holds readable error text for the most recent operation. Methods report failure by
        /// adding text here and returning null, and CheckClientSetUp clears the list. Nested
        /// requests clear it again partway through, such as the feed lookup inside
        /// GetDeploymentPackageVersions.
        /// </summary>
        public List<string> Messages { get; set; }
        /// <summary>
        /// Sent as the X-Octopus-ApiKey header on every request; replaced by each SetUpClient call.
        /// </summary>
        private string _apiKey = string.Empty;
        /// <summary>
        /// Either empty or a slash followed by a space id, put in front of resource paths so
        /// requests are scoped to that space. When it is empty, the paths are used without a
        /// prefix.
        /// </summary>
        private string _spaceRoute = string.Empty;

        /// <summary>
        /// Messages starts empty so that methods can add to it before any client exists, as
        /// GetEnvironmentIds does for an empty name list.
        /// </summary>
        public OctopusDeployManager()
        {
            Messages = new List<string>();
        }

        /// <summary>
        /// Builds a new RestClient for the given API base URL and stores the key. The space route
        /// is reset, so a space chosen before this call is dropped and SetSpace must be called
        /// again afterwards. The Uri constructor throws for a null or malformed URL.
        /// </summary>
        public void SetUpClient(string octopusApiUrl, string apiKey)
        {
            _client = new RestClient();
            _client.BaseUrl = new Uri(octopusApiUrl);
            _client.UserAgent = "ContinuaCI";
            _apiKey = apiKey;
            _spaceRoute = string.Empty;
        }

        public void SetSpace(string spaceId)
        {
            // A blank id, or one that contains a space character, leaves requests unscoped. Any
            // other id becomes a path prefix: "abc" gives "/abc", so the projects request goes to
            // "/abc/projects/all".
            _spaceRoute = string.IsNullOrWhiteSpace(spaceId) || spaceId.Contains(' ') ? string.Empty : $"/{spaceId}";
        }

        /// <summary>
        /// Guard run at the start of the API calls; it throws when SetUpClient has not run. It also
        /// empties Messages, so each call's error text usually starts from an empty list. Calls
        /// that return before reaching it leave earlier text in place, for example GetMachineIds
        /// with no machine names.
        /// </summary>
        private void CheckClientSetUp()
        {
            if (_client == null)
            {
                throw new Exception("Client has not been set up");
            }

            if (_apiKey == null)
            {
                throw new Exception("API key has not been supplied");
            }

            // Clearing happens after both checks, so a thrown exception leaves the previous
            // messages untouched.
            Messages.Clear();
        }

        /// <summary>
        /// Lists every project in the space and returns the first one whose Name equals projectName
        /// exactly and that has an Id. This match is case-sensitive, unlike the space and
        /// environment lookups. DeploymentProcessId and VariableSetId are copied when present;
        /// these are the ids that GetDeploymentPackageVersions and UpdateProjectVariableSet take.
        /// Returns null with a message on an HTTP failure or exception, and null with no message
        /// when no project matches.
        /// </summary>
        public ProjectDetails GetProjectDetails(string projectName)
        {
            CheckClientSetUp();

            var request = new RestRequest();
            // The body is expected to be a JSON array. JArray.Parse throws for anything else, and
            // the catch below turns that into a message.
            request.Resource = $"{_spaceRoute}/projects/all";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            try
            {
                var response = _client.Execute(request);
                // Any status other than 200 is a failure. The message holds the raw body and, when
                // RestSharp reports a transport error, that error's text; TLS handshake errors
                // also get advice about the SecurityProtocolType setting. The same pattern repeats
                // for every request below.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy project details for the project '{projectName}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jArray = JArray.Parse(response.Content);
                if (jArray == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy project details for the project '{projectName}'. The response from the server was null");
                    return null;
                }

                // An item without a Name gives null, which cannot equal a non-null projectName. An
                // item with a matching name but no Id is skipped and the search goes on.
                foreach (var item in jArray)
                {
                    string name = item["Name"]?.Value<string>();
                    if (name == projectName)
                    {
                        var idToken = item["Id"];
                        if (idToken != null)
                        {
                            var projectDetails = new ProjectDetails();
                            projectDetails.Id = idToken.Value<string>();
                            projectDetails.Name = name;

                            var deploymentProcessIdToken = item["DeploymentProcessId"];
                            if (deploymentProcessIdToken != null)
                            {
                                projectDetails.DeploymentProcessId = deploymentProcessIdToken.Value<string>();
                            }

                            var variableSetIdToken = item["VariableSetId"];
                            if (variableSetIdToken != null)
                            {
                                projectDetails.VariableSetId = variableSetIdToken.Value<string>();
                            }

                            return projectDetails;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while retrieving Octopus Deploy project details for the project '{projectName}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Resolves a space name to its id. The spaces list is requested without the space route
        /// because it covers all spaces. Matching is ordinal and ignores case. The first pass
        /// compares Name; only if no item matches there does a second pass compare Slug, so a Name
        /// match on one space always wins over a Slug match on another. Items with a blank Id are
        /// passed over. Returns null when nothing matches.
        /// </summary>
        public string GetSpaceId(string spaceName)
        {
            CheckClientSetUp();

            var request = new RestRequest();
            request.Resource = "/spaces/all";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving a list of Octopus Deploy spaces. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jArray = JArray.Parse(response.Content);
                if (jArray == null)
                {
                    Messages.Add("An error occurred while retrieving a list of Octopus Deploy spaces. The response from the server was null");
                    return null;
                }

                foreach (var item in jArray)
                {
                    string name = item["Name"]?.Value<string>();
                    if (name != null && name.Equals(spaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        var idToken = item["Id"];
                        if (idToken != null)
                        {
                            string spaceId = idToken.Value<string>();
                            if (!string.IsNullOrWhiteSpace(spaceId))
                            {
                                return spaceId;
                            }
                        }
                    }
                }

                // If there's no name token in the space object, look for a slug token
                foreach (var item in jArray)
                {
                    // Same test as the first pass but on Slug. Example: spaceName "my-space" finds
                    // a space whose Name is "My Space" when its Slug is "my-space".
                    string slug = item["Slug"]?.Value<string>();
                    if (slug != null && slug.Equals(spaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        var idToken = item["Id"];
                        if (idToken != null)
                        {
                            string spaceId = idToken.Value<string>();
                            if (!string.IsNullOrWhiteSpace(spaceId))
                            {
                                return spaceId;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while retrieving the space id for Octopus Deploy spaces with name '{spaceName}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Builds the package version list for a new release from the deployment process template.
        /// For each template package that has a step name, the version is chosen in this order:
        /// suppliedPackageVersions keyed by step name, else defaultPackageVersion. If that is
        /// blank, suppliedPackageVersions keyed by NuGetPackageId. If still blank and the package
        /// is resolvable, the version of the first package its feed returns. Returns null with a
        /// message on failure, and null without one when the template has no Packages array.
        /// </summary>
        public List<PackageVersion> GetDeploymentPackageVersions(string deploymentProcessId, string defaultPackageVersion, Dictionary<string, string> suppliedPackageVersions)
        {
            CheckClientSetUp();

            var request = new RestRequest();
            // The deployment process template; only its Packages array is read below.
            request.Resource = $"{_spaceRoute}/deploymentprocesses/{deploymentProcessId}/template";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy deployment process with the id '{deploymentProcessId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                JObject responseObject = JObject.Parse(response.Content);
                if (responseObject == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy deployment process with the id '{deploymentProcessId}'. The response from the server was null");
                    return null;
                }

                // The server can answer 200 and still describe an error in an ErrorMessage
                // property, so the body is checked for one before any packages are read.
                var errorMessageToken = responseObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while retrieving Octopus Deploy deployment process with the id '{deploymentProcessId}'. The error message from the server was: {errorMessage}");
                    return null;
                }

                List<PackageVersion> versions = new List<PackageVersion>();
                // The cast throws if Packages is present but is not an array; the catch below
                // records that.
                var packages = (JArray)responseObject["Packages"];
                if (packages == null)
                {
                    return null;
                }

                foreach (var package in packages)
                {
                    var packageVersion = new PackageVersion();
                    var stepNameToken = package["StepName"];
                    if (stepNameToken != null)
                    {
                        packageVersion.StepName = stepNameToken.Value<string>();
                        if (!string.IsNullOrWhiteSpace(packageVersion.StepName))
                        {
                            // Example: StepName "Deploy web" with supplied {"Deploy web": "2.1.0"}
                            // gives 2.1.0. Without that key the default is taken, even when the
                            // default is blank, and the later fallbacks then apply.
                            packageVersion.Version = suppliedPackageVersions.ContainsKey(packageVersion.StepName) ? suppliedPackageVersions[packageVersion.StepName] : defaultPackageVersion;

                            // Reached only when neither the step name entry nor the default gave a
                            // version. Trying the package id as a second key means a version
                            // supplied under that id still applies.
                            if (string.IsNullOrWhiteSpace(packageVersion.Version))
                            {
                                var nuGetPackageIdToken = package["NuGetPackageId"];
                                if (nuGetPackageIdToken != null)
                                {
                                    string nuGetPackageId = nuGetPackageIdToken.Value<string>();
                                    if (!string.IsNullOrWhiteSpace(nuGetPackageId) && suppliedPackageVersions.ContainsKey(nuGetPackageId))
                                    {
                                        packageVersion.Version = suppliedPackageVersions[nuGetPackageId];
                                    }
                                }
                            }

                            // Final fallback: ask the feed. A missing IsResolvable, or one that is
                            // null or false, leaves the version blank.
                            if (string.IsNullOrWhiteSpace(packageVersion.Version))
                            {
                                var isResolvableToken = package["IsResolvable"];
                                if (isResolvableToken != null)
                                {
                                    var isResolvable = isResolvableToken.Value<bool?>();
                                    if (isResolvable.HasValue && isResolvable.Value)
                                    {
                                        var nuGetFeedIdToken = package["NuGetFeedId"];
                                        var packageIdToken = package["PackageId"];
                                        if (nuGetFeedIdToken != null && packageIdToken != null)
                                        {
                                            string nuGetFeedId = nuGetFeedIdToken.Value<string>();
                                            string packageId = packageIdToken.Value<string>();
                                            if (!string.IsNullOrWhiteSpace(nuGetFeedId) && !string.IsNullOrWhiteSpace(packageId))
                                            {
                                                // GetVersionFromNuGetFeed has no catch of its own,
                                                // so a bad feed response raises an exception that
                                                // ends this whole method through the catch below. It
                                                // also clears Messages on entry, which drops text
                                                // added by earlier packages' lookups.
                                                packageVersion.Version = GetVersionFromNuGetFeed(nuGetFeedId, packageId);
                                            }
                                        }
                                    }
                                }
                            }

                            // NuGetVersion.Parse renders the version in NuGet's format. It throws
                            // for text that is not a version, and the catch below turns that into
                            // a message and a null result for the whole list.
                            if (!string.IsNullOrWhiteSpace(packageVersion.Version))
                            {
                                packageVersion.Version = NuGetVersion.Parse(packageVersion.Version).ToString();
                            }

                            // A package whose version stayed blank is still added, with no
                            // version. Only entries without a non-blank StepName are left out.
                            versions.Add(packageVersion);
                        }
                    }
                }

                return versions;
            }
            catch (Exception ex)
            {
                var messageText = $"An exception occurred while retrieving Octopus Deploy deployment process with the id '{deploymentProcessId}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Asks a feed for one package id and returns the Version of the first entry in the
        /// returned array. Returns null with a message when the request fails, the array is empty,
        /// or Version is missing. It is called only from GetDeploymentPackageVersions, and only
        /// after both ids have been checked there.
        /// </summary>
        private string GetVersionFromNuGetFeed(string nuGetFeedId, string packageId)
        {
            if (string.IsNullOrWhiteSpace(nuGetFeedId) || string.IsNullOrWhiteSpace(packageId))
            {
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            // The feed's packages endpoint, filtered by a single id; the first array entry is then
            // taken as that package.
            request.Resource = $"{_spaceRoute}/feeds/{nuGetFeedId}/packages?packageIds={packageId}";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var response = _client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var messageText = $"An error occurred while retrieving details of package '{packageId}' from Octopus Deploy NuGet feed with the id '{nuGetFeedId}'. The response from the server was: {response.Content}.";
                if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    messageText += $" Error message: {response.ErrorMessage}";
                    if (response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                        messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                    }
                }

                Messages.Add(messageText);
                return null;
            }

            var jArray = JArray.Parse(response.Content);
            if (jArray == null)
            {
                Messages.Add($"An error occurred while retrieving details of package '{packageId}' from Octopus Deploy NuGet feed with the id '{nuGetFeedId}'. The response from the server was null");
                return null;
            }

            // An empty array means the feed has no package under that id.
            var package = jArray.FirstOrDefault();
            if (package == null)
            {
                Messages.Add($"An error occurred while retrieving details of package '{packageId}' from Octopus Deploy NuGet feed with the id '{nuGetFeedId}'. Package not found");
                return null;
            }

            var versionToken = package["Version"];
            if (versionToken == null)
            {
                Messages.Add($"An error occurred while retrieving details of package '{packageId}' from Octopus Deploy NuGet feed with the id '{nuGetFeedId}'. Package version not found");
                return null;
            }

            return versionToken.Value<string>();
        }

        /// <summary>
        /// Returns the Id of the project's release that has the given version number, or null.
        /// Blank inputs, a non-200 status, a body with ErrorMessage, or a missing Id all give null.
        /// Only the non-200 case adds a message, so a release that does not exist is reported
        /// silently.
        /// </summary>
        public string GetReleaseVersion(string projectId, string versionNumber)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(versionNumber))
            {
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            // The version number becomes a path segment, for example projects/{id}/releases/1.2.3.
            request.Resource = $"{_spaceRoute}/projects/{projectId}/releases/{versionNumber}";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var response = _client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var messageText = $"An error occurred while finding release version '{versionNumber}' for Octopus Deploy NuGet project with id '{projectId}'. The response from the server was: {response.Content}.";
                if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    messageText += $" Error message: {response.ErrorMessage}";
                    if (response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                        messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                    }
                }

                Messages.Add(messageText);
                return null;
            }

            var jObject = JObject.Parse(response.Content);
            if (jObject == null)
            {
                return null;
            }

            if (jObject["ErrorMessage"] != null)
            {
                // Release not found
                return null;
            }

            if (jObject["Id"] == null)
            {
                return null;
            }

            return jObject["Id"].Value<string>();
        }

        /// <summary>
        /// Returns the Id of the project's highest-versioned release, optionally limited to one
        /// channel. All pages of releases are fetched first. Then items without a Version are
        /// dropped, the channel filter is applied, and the rest are ordered by NuGet version, so
        /// 1.10.0 ranks above 1.9.0 where a string sort would not. NuGetVersion.Parse runs outside
        /// any try block, so a release version it cannot parse throws to the caller.
        /// </summary>
        public string GetLatestReleaseVersion(string projectId, string channelId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            var baseResource = $"{_spaceRoute}/projects/{projectId}/releases";
            request.Resource = baseResource;
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            // -1 marks that no page has been read yet, so the loop runs at least once before
            // TotalResults is known.
            var totalResults = -1;
            JArray releasesItems = new JArray();
            // Keeps requesting pages until the collected count reaches the server's TotalResults.
            // Example with TotalResults 65 and pages of 30: requests go to the base path, then
            // ?skip=30, then ?skip=60, and the collected count goes 30, 60, 65.
            while (totalResults == -1 || releasesItems.Count < totalResults)
            {
                if (releasesItems.Count > 0)
                {
                    // skip is the number of items already collected, so each request carries on
                    // where the last page ended.
                    request.Resource = $"{baseResource}?skip={releasesItems.Count}";
                }

                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while getting latest release version for Octopus Deploy project with id '{projectId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while getting latest release version for Octopus Deploy project with id '{projectId}'. The response from the server was null");
                    return null;
                }

                var errorMessageToken = jObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add(errorMessage);
                    return null;
                }

                var totalResultsToken = jObject["TotalResults"];
                // A body without TotalResults counts as 0 results, which ends the loop after this
                // page.
                totalResults = totalResultsToken == null ? 0 : totalResultsToken.Value<int>();

                var releases = (JArray)jObject["Items"];
                if (releases != null)
                {
                    releasesItems.AddRange(releases);
                }
            }

            if (releasesItems.Count == 0)
            {
                return null;
            }

            // Only releases that carry a Version can be ordered; the others are ignored.
            var releaseTokens = releasesItems.Where(r => r["Version"] != null);

            if (!string.IsNullOrWhiteSpace(channelId))
            {
                // With a channel id, a release must have an equal ChannelId, compared ordinally
                // and case-sensitively. A blank channelId keeps releases from every channel.
                releaseTokens = releaseTokens.Where(r => r["ChannelId"] != null && r["ChannelId"].Value<string>() == channelId);
            }

            // FirstOrDefault after the descending sort takes the highest version.
            // OrderByDescending is stable, so among equal versions the item that came first in
            // page order is kept.
            var latestRelease = releaseTokens.OrderByDescending(r => NuGetVersion.Parse(r["Version"].Value<string>())).FirstOrDefault();
            if (latestRelease == null)
            {
                return null;
            }

            var id = latestRelease["Id"];
            if (id == null)
            {
                return null;
            }

            return id.Value<string>();
        }

        /// <summary>
        /// Maps environment names to ids using the release's deployment template, whose PromoteTo
        /// list holds the environments the release can go to. Each name is matched against Name,
        /// ignoring case under the current culture, and the first match wins. Every unmatched name
        /// adds its own message, and a single miss makes the whole result null. Callers therefore
        /// get either every id in input order or nothing. Example: names ["Test", "Prod"] with only
        /// Test in PromoteTo give a message for Prod and null.
        /// </summary>
        public List<string> GetEnvironmentIds(List<string> environmentNames, string releaseId)
        {
            // This is checked before the client check, so the message is not cleared straight
            // away.
            if (environmentNames == null || environmentNames.Count == 0)
            {
                Messages.Add($"No environments were supplied for deploying release with id '{releaseId}'.");
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            request.Resource = $"{_spaceRoute}/releases/{releaseId}/deployments/template";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var response = _client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var messageText = $"An error occurred while retrieving Octopus Deploy deployment template for release with id '{releaseId}'. The response from the server was: {response.Content}.";
                if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    messageText += $" Error message: {response.ErrorMessage}";
                    if (response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                        messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                    }
                }

                Messages.Add(messageText);
                return null;
            }

            var jObject = JObject.Parse(response.Content);
            if (jObject == null)
            {
                Messages.Add($"An error occurred while retrieving Octopus Deploy deployment template for release with  id '{releaseId}'. The response from the server was null");
                return null;
            }

            var errorMessageToken = jObject["ErrorMessage"];
            if (errorMessageToken != null)
            {
                var errorMessage = errorMessageToken.Value<string>();
                Messages.Add($"An error occurred while retrieving Octopus Deploy deployment template for release with  id '{releaseId}': {errorMessage}");
                return null;
            }

            // A template with no deployable environments gives null without a message.
            var jArray = (JArray)jObject["PromoteTo"];
            if (jArray == null || jArray.Count == 0)
            {
                return null;
            }

            var environmentIds = new List<string>();
            bool success = true;
            foreach (var environmentName in environmentNames)
            {
                // Look for the token that has a Name value that matches this environment name (case insensitive)
                var environments = jArray.Where(p =>
                {
                    var nameToken = p["Name"];
                    if (nameToken == null)
                    {
                        return false;
                    }

                    return string.Equals(nameToken.Value<string>(), environmentName, StringComparison.CurrentCultureIgnoreCase);
                });
                var environmentToken = environments.FirstOrDefault()?["Id"];
                if (environmentToken == null)
                {
                    Messages.Add($"'{environmentName}' is not in the list of environments that this release can be deployed to. This may be because a) the environment does not exist, b) the name is misspelled, c) you don't have permission to deploy to this environment, or d) the environment is not in the list of environments defined by the project group.");
                    success = false;
                }

                // Once any name has failed, later matches are not collected, since the result will
                // be null.
                if (success)
                {
                    string environmentId = environmentToken.Value<string>();
                    environmentIds.Add(environmentId);
                }
            }

            if (!success)
            {
                return null;
            }

            return environmentIds;
        }

        /// <summary>
        /// Maps machine names to ids from the full machine list of the space. A null or empty input
        /// returns an empty list, not null, and makes no request. Null is kept for failures: an
        /// HTTP error, an empty machine list, or any name not found. Names are matched ignoring
        /// case under the current culture, the first match wins, and ids come back in input order.
        /// </summary>
        public List<string> GetMachineIds(List<string> specificMachines)
        {
            var machineIds = new List<string>();
            if (specificMachines == null || specificMachines.Count == 0)
            {
                return machineIds;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            var baseResource = $"{_spaceRoute}/machines";
            request.Resource = baseResource;
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var totalResults = -1;
            var machinesItems = new JArray();
            // Same paging as GetLatestReleaseVersion: skip grows by the number of machines
            // collected until TotalResults is reached.
            while (totalResults == -1 || machinesItems.Count < totalResults)
            {
                if (machinesItems.Count > 0)
                {
                    request.Resource = $"{baseResource}?skip={machinesItems.Count}";
                }

                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy machine list. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy machine list. The response from the server was null");
                    return null;
                }

                var errorMessageToken = jObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while retrieving the Octopus Deploy machine list: {errorMessage}");
                    return null;
                }

                var totalResultsToken = jObject["TotalResults"];
                totalResults = totalResultsToken == null ? 0 : totalResultsToken.Value<int>();

                var machines = (JArray)jObject["Items"];
                if (machines != null)
                {
                    machinesItems.AddRange(machines);
                }
            }

            // Unlike the environment lookups, an empty list here is reported as an error.
            if (machinesItems.Count == 0)
            {
                Messages.Add($"An error occurred while retrieving the Octopus Deploy machine list. No machines were found");
                return null;
            }

            bool success = true;
            foreach (var specificMachineName in specificMachines)
            {
                // Look for the token that has a Name value that matches this machine name (case insensitive)
                var machines = machinesItems.Where(p =>
                {
                    var nameToken = p["Name"];
                    if (nameToken == null)
                    {
                        return false;
                    }

                    string name = nameToken.Value<string>();
                    return string.Equals(specificMachineName, name, StringComparison.CurrentCultureIgnoreCase);
                });

                var machineToken = machines.FirstOrDefault()?["Id"];
                if (machineToken == null)
                {
                    Messages.Add($"'{specificMachineName}' is not in the list of machines on the Octopus server.");
                    success = false;
                }

                if (success)
                {
                    string machineId = machineToken.Value<string>();
                    machineIds.Add(machineId);
                }
            }

            if (!success)
            {
                return null;
            }

            return machineIds;
        }

        /// <summary>
        /// Reads a project variable set and sets Value on each editable variable whose trimmed Name
        /// is a key of projectVariablesDict. If anything changed, the whole set is written back.
        /// The dictionary passed in is modified: each applied name is removed. The returned list
        /// therefore holds keys that were not applied, either because no variable had that name or
        /// because it was not editable. Non-editable names also go into nonEditableVariableNames.
        /// Returns null for a blank id or when a request returns an error.
        /// </summary>
        public List<string> UpdateProjectVariableSet(string projectVariableSetId, Dictionary<string, string> projectVariablesDict, out List<string> nonEditableVariableNames)
        {
            // Assigned first so that the out parameter is set even on the early null return.
            nonEditableVariableNames = new List<string>();
            bool updated = false;
            if (string.IsNullOrWhiteSpace(projectVariableSetId))
            {
                return null;
            }

            CheckClientSetUp();

            JObject responseObject = null;
            var request = new RestRequest();
            // The same path is used for the GET here and for the write-back below.
            request.Resource = $"{_spaceRoute}/variables/{projectVariableSetId}";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy project variable set with the id '{projectVariableSetId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                responseObject = JObject.Parse(response.Content);
                if (responseObject == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy project variable set with the id '{projectVariableSetId}'. The response from the server was null");
                    return null;
                }

                var errorMessageToken = responseObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while retrieving Octopus Deploy project variable set with the id '{projectVariableSetId}'. The error message from the server was: {errorMessage}");
                    return null;
                }

                var variables = (JArray)responseObject["Variables"];
                if (variables == null)
                {
                    return null;
                }

                foreach (var variable in variables)
                {
                    var nameToken = variable["Name"];
                    if (nameToken != null)
                    {
                        // Names are trimmed before the lookup, so a server variable named " Port "
                        // matches the key "Port".
                        string name = nameToken.Value<string>().Trim();
                        if (projectVariablesDict.ContainsKey(name))
                        {
                            var isEditableToken = variable["IsEditable"];
                            // A missing IsEditable counts as not editable, so such a variable is
                            // not overwritten.
                            if (isEditableToken == null || !isEditableToken.Value<bool>())
                            {
                                nonEditableVariableNames.Add(name);
                            }
                            else
                            {
                                variable["Value"] = projectVariablesDict[name];
                                updated = true;
                                // The key is removed after the first edit. If the set holds
                                // several variables with the same name, for example differently
                                // scoped values, only the first editable one gets the new value. A
                                // non-editable match leaves the key in place, so a later editable
                                // variable of that name can still take it.
                                projectVariablesDict.Remove(name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while retrieving Octopus Deploy project variable set with the id '{projectVariableSetId}': {ex.Message}";
                Messages.Add(messageText);
            }

            // Update set
            if (updated && responseObject != null)
            {
                // The write-back runs only when some value changed and the GET body was parsed.
                // That can include the case where the catch above recorded an exception after a
                // value had already been changed. The entire modified JSON, including variables
                // that were not touched, is sent back.
                var responseJson = responseObject.ToString();
                request = new RestRequest();
                request.Resource = $"{_spaceRoute}/variables/{projectVariableSetId}";
                request.AddHeader("X-Octopus-ApiKey", _apiKey);
                request.RequestFormat = DataFormat.Json;
                request.Method = Method.POST;
                // The request goes out as POST with X-HTTP-Method-Override set to PUT, so the
                // server treats it as a replacement of the variable set.
                request.AddHeader("X-HTTP-Method-Override", "PUT");
                request.AddParameter("application/json; charset=utf-8", responseJson, ParameterType.RequestBody);

                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while updating Octopus Deploy project variable set with the id '{projectVariableSetId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                responseObject = JObject.Parse(response.Content);
                if (responseObject == null)
                {
                    Messages.Add($"An error occurred while updating Octopus Deploy project variable set with the id '{projectVariableSetId}'. The response from the server was null");
                    return null;
                }

                var errorMessageToken = responseObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while updating Octopus Deploy project variable set with the id '{projectVariableSetId}'. The error message from the server was: {errorMessage}");
                    return null;
                }
            }

            // Keys left in the dictionary are the names that were not applied; an empty list means
            // every supplied variable was set.
            return projectVariablesDict.Keys.ToList();
        }

        /// <summary>
        /// Flattens each top-level activity log entry, in array order, through the JToken overload.
        /// </summary>
        private static List<LogMessage> GetLogMessages(JArray activityLogs)
        {
            var logMessages = new List<LogMessage>();
            foreach (var activityLog in activityLogs)
            {
                var messages = GetLogMessages(activityLog);
                logMessages.AddRange(messages);
            }

            return logMessages;
        }

        /// <summary>
        /// Walks one activity log node depth first. A node's own log elements come before those of
        /// its Children. depth counts nesting from 1, so a root gives depth 1 and its grandchildren
        /// depth 3. Each LogMessage also carries the node's Name and whether the node is shown at
        /// summary level.
        /// </summary>
        private static List<LogMessage> GetLogMessages(JToken activityLog, int depth = 0)
        {
            depth++;

            var logMessages = new List<LogMessage>();
            var nameToken = activityLog["Name"];
            // A node without a Name yields nothing, and its Children are not visited either.
            if (nameToken == null)
            {
                return logMessages;
            }

            string shortLogIdentification = nameToken.Value<string>();
            var showAtSummaryLevelToken = activityLog["ShowAtSummaryLevel"];
            bool showAtSummaryLevel = showAtSummaryLevelToken != null && showAtSummaryLevelToken.Value<bool>();

            // Only elements that have both a Category and an OccurredAt time become messages.
            // MessageText and Detail may be missing, in which case they are null.
            var children = (JArray)activityLog["LogElements"];
            if (children != null && children.Count > 0)
            {
                foreach (var child in children)
                {
                    var categoryToken = child["Category"];
                    var occurredAtToken = child["OccurredAt"];

                    if (categoryToken != null && occurredAtToken != null)
                    {
                        var messageTextToken = child["MessageText"];
                        var detailToken = child["Detail"];

                        string category = categoryToken.Value<string>();
                        var messageTime = occurredAtToken.Value<DateTime>();
                        string messageText = messageTextToken != null ? messageTextToken.Value<string>() : null;
                        string detail = detailToken?.Value<string>();
                        var logMessage = new LogMessage(category, messageText, detail, messageTime, shortLogIdentification, depth, showAtSummaryLevel);
                        logMessages.Add(logMessage);
                    }
                }
            }

            // depth has already been incremented, so children receive this node's level and add
            // one themselves.
            var activityLogs = (JArray)activityLog["Children"];
            if (activityLogs != null && activityLogs.Count > 0)
            {
                foreach (var childLog in activityLogs)
                {
                    logMessages.AddRange(GetLogMessages(childLog, depth));
                }
            }

            return logMessages;
        }

        /// <summary>
        /// Collects the names of every nested task with the given status across all top-level
        /// nodes. The top-level nodes themselves are not tested, only their descendants.
        /// </summary>
        private static List<string> GetChildTasksWithStatus(JArray containerArray, string status)
        {
            var tasks = new List<string>();
            if (containerArray == null || containerArray.Count == 0)
            {
                return tasks;
            }

            foreach (var childLog in containerArray)
            {
                var taskWithFailedStatus = GetChildTasksWithStatus(childLog, status);
                tasks.AddRange(taskWithFailedStatus);
            }

            return tasks;
        }

        /// <summary>
        /// Pre-order search below containerToken: each child is tested, then its own children, so a
        /// parent's name comes before the names found beneath it. The container itself is not
        /// tested. Example: Children [A Failed with child A1 Failed, B Failed] gives A, A1, B.
        /// </summary>
        private static List<string> GetChildTasksWithStatus(JToken containerToken, string status)
        {
            var taskWithSpecifiedStatus = new List<string>();
            if (containerToken == null || !containerToken.HasValues)
            {
                return taskWithSpecifiedStatus;
            }

            // A node with no Children array, or an empty one, ends this branch.
            var childLogs = (JArray)containerToken["Children"];
            if (childLogs == null || childLogs.Count == 0)
            {
                return taskWithSpecifiedStatus;
            }

            foreach (var childLog in childLogs)
            {
                var statusToken = childLog["Status"];
                var nameToken = childLog["Name"];
                if (statusToken != null && nameToken != null && statusToken.Value<string>() == status)
                {
                    string taskName = nameToken.Value<string>();
                    taskWithSpecifiedStatus.Add(taskName);
                }

                var tasksWithSpecifiedStatus = GetChildTasksWithStatus(childLog, status);
                taskWithSpecifiedStatus.AddRange(tasksWithSpecifiedStatus);
            }

            return taskWithSpecifiedStatus;
        }

        /// <summary>
        /// Finds the most recent task with the given status by trying top-level nodes from last to
        /// first. It returns the first non-empty result, or null when no node has a match.
        /// </summary>
        private static string GetLastChildTaskWithStatus(JArray containerArray, string status)
        {
            if (containerArray == null || containerArray.Count == 0)
            {
                return null;
            }

            foreach (var childLog in containerArray.Reverse())
            {
                var taskWithSpecifiedStatus = GetLastChildTaskWithStatus(childLog, status);
                if (!string.IsNullOrEmpty(taskWithSpecifiedStatus))
                {
                    return taskWithSpecifiedStatus;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches children from last to first. For the first child that has the status or has a
        /// matching descendant, it returns a path of names joined by " &gt; ". Example: a last
        /// child A that is Running, whose own last child A1 is Running, gives "A &gt; A1". A
        /// matching child with no matching descendants gives just its name. Returns null when
        /// nothing matches.
        /// </summary>
        private static string GetLastChildTaskWithStatus(JToken containerToken, string status)
        {
            if (containerToken == null || !containerToken.HasValues)
            {
                return null;
            }

            var childLogs = (JArray)containerToken["Children"];
            if (childLogs == null || childLogs.Count == 0)
            {
                return null;
            }

            foreach (var childLog in childLogs.Reverse())
            {
                // The descendant search runs before this child's own status is read, so that the
                // nested path can be appended after the child's name.
                var nestedTask = GetLastChildTaskWithStatus(childLog, status);

                var statusToken = childLog["Status"];
                var nameToken = childLog["Name"];
                string taskWithSpecifiedStatus = string.Empty;
                if (statusToken != null && nameToken != null && statusToken.Value<string>() == status)
                {
                    taskWithSpecifiedStatus = nameToken.Value<string>();
                }

                if (!string.IsNullOrEmpty(nestedTask))
                {
                    taskWithSpecifiedStatus += $" > {nestedTask}";
                }

                if (!string.IsNullOrEmpty(taskWithSpecifiedStatus))
                {
                    return taskWithSpecifiedStatus;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a task's details and builds a DeploymentTaskStatusDetails from the Task object,
        /// Progress and the activity log. Fields missing from the JSON keep their defaults. Returns
        /// null for a blank id, an HTTP failure (with a message), a body with ErrorMessage, or a
        /// Task that lacks Name or State; those later cases add no message.
        /// </summary>
        public DeploymentTaskStatusDetails GetDeploymentTaskStatusDetails(string deploymentTaskId)
        {
            if (string.IsNullOrEmpty(deploymentTaskId))
            {
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            request.Resource = $"{_spaceRoute}/tasks/{deploymentTaskId}/details";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var response = _client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var messageText = $"An error occurred while getting deployment task status details for Octopus Deploy task with id '{deploymentTaskId}'. The response from the server was: {response.Content}.";
                if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    messageText += $" Error message: {response.ErrorMessage}";
                    if (response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                        messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                    }
                }

                Messages.Add(messageText);
                return null;
            }

            var jObject = JObject.Parse(response.Content);
            if (jObject == null)
            {
                return null;
            }

            if (jObject["ErrorMessage"] != null)
            {
                // Task not found
                return null;
            }

            var task = jObject["Task"];
            if (task == null)
            {
                return null;
            }

            var taskNameToken = task["Name"];
            var taskStateToken = task["State"];
            if (taskNameToken == null || taskStateToken == null)
            {
                return null;
            }

            // The id passed in is stored on the result; the task JSON is not read for an id.
            var taskStatusDetails = new DeploymentTaskStatusDetails(deploymentTaskId);
            taskStatusDetails.Name = taskNameToken.Value<string>();

            var descriptionToken = task["Description"];
            if (descriptionToken != null)
            {
                taskStatusDetails.Description = descriptionToken.Value<string>();
            }

            string state = taskStateToken.Value<string>();
            if (state == "Canceled")
            {
                state = "Cancelled";    // UK spelling is used in the Status drop-down
            }

            // Parsing ignores case. A state that is not a TaskState member leaves State at its
            // default value.
            if (Enum.TryParse<TaskState>(state, true, out TaskState valueOfState))
            {
                taskStatusDetails.State = valueOfState;
            }

            // Completed and Duration are kept as the server's strings, while the time fields are
            // converted to DateTime. QueueTime is read as non-nullable, and the other times as
            // nullable.
            var completedToken = task["Completed"];
            if (completedToken != null)
            {
                taskStatusDetails.Completed = completedToken.Value<string>();
            }

            var queueTimeToken = task["QueueTime"];
            if (queueTimeToken != null)
            {
                taskStatusDetails.QueueTime = queueTimeToken.Value<DateTime>();
            }

            var startTimeToken = task["StartTime"];
            if (startTimeToken != null)
            {
                taskStatusDetails.StartTime = startTimeToken.Value<DateTime?>();
            }

            var lastUpdatedTimeToken = task["LastUpdatedTime"];
            if (lastUpdatedTimeToken != null)
            {
                taskStatusDetails.LastUpdatedTime = lastUpdatedTimeToken.Value<DateTime?>();
            }

            var completedTimeToken = task["CompletedTime"];
            if (completedTimeToken != null)
            {
                taskStatusDetails.CompletedTime = completedTimeToken.Value<DateTime?>();
            }

            var durationToken = task["Duration"];
            if (durationToken != null)
            {
                taskStatusDetails.Duration = durationToken.Value<string>();
            }

            var errorMessageToken = task["ErrorMessage"];
            if (errorMessageToken != null)
            {
                taskStatusDetails.ErrorMessage = errorMessageToken.Value<string>();
            }

            var hasBeenPickedUpByProcessorToken = task["HasBeenPickedUpByProcessor"];
            if (hasBeenPickedUpByProcessorToken != null)
            {
                taskStatusDetails.HasBeenPickedUpByProcessor = hasBeenPickedUpByProcessorToken.Value<bool>();
            }

            var isCompletedToken = task["IsCompleted"];
            if (isCompletedToken != null)
            {
                taskStatusDetails.IsCompleted = isCompletedToken.Value<bool>();
            }

            var finishedSuccessfullyToken = task["FinishedSuccessfully"];
            if (finishedSuccessfullyToken != null)
            {
                taskStatusDetails.FinishedSuccessfully = finishedSuccessfullyToken.Value<bool>();
            }

            var hasPendingInterruptionsToken = task["HasPendingInterruptions"];
            if (hasPendingInterruptionsToken != null)
            {
                taskStatusDetails.HasPendingInterruptions = hasPendingInterruptionsToken.Value<bool>();
            }

            var canRerunToken = task["CanRerun"];
            if (canRerunToken != null)
            {
                taskStatusDetails.CanRerun = canRerunToken.Value<bool>();
            }

            var hasWarningsOrErrorsToken = task["HasWarningsOrErrors"];
            if (hasWarningsOrErrorsToken != null)
            {
                taskStatusDetails.HasWarningsOrErrors = hasWarningsOrErrorsToken.Value<bool>();
            }

            // EstimatedTimeRemaining comes from the separate Progress object, not from Task, and
            // is kept as a string.
            var progress = jObject["Progress"];
            if (progress != null)
            {
                var durationRemainingToken = progress["EstimatedTimeRemaining"];
                if (durationRemainingToken != null)
                {
                    taskStatusDetails.EstimatedTimeRemaining = durationRemainingToken.Value<string>();
                }
            }

            // A single ActivityLog object is used when it is present and has values; otherwise the
            // ActivityLogs array is used. The overloads of GetLogMessages and SetCurrentTask are
            // chosen by the static type: JToken here, JArray in the else branch. In both cases the
            // status search looks only at nodes nested below the root entries, never the roots
            // themselves.
            var activityLogProp = jObject["ActivityLog"];
            if (activityLogProp != null && activityLogProp.HasValues)
            {
                taskStatusDetails.LogMessages = GetLogMessages(activityLogProp);

                SetCurrentTask(taskStatusDetails, activityLogProp);
            }
            else
            {
                var activityLogs = (JArray)jObject["ActivityLogs"];
                if (activityLogs != null && activityLogs.Count > 0)
                {
                    taskStatusDetails.LogMessages = GetLogMessages(activityLogs);

                    SetCurrentTask(taskStatusDetails, activityLogs);
                }
            }

            return taskStatusDetails;
        }

        /// <summary>
        /// Records which step the task has reached, using the ActivityLogs array. For a completed
        /// task it records: the last Cancelled or Cancelling step when State says so; all Failed
        /// steps when the task did not finish successfully or has warnings or errors; and all
        /// SuccessWithWarning steps when it has warnings or errors. For a task still in progress it
        /// records the last Running step or, when none is running, the last Pending step.
        /// </summary>
        private static void SetCurrentTask(DeploymentTaskStatusDetails taskStatusDetails, JArray activityLogArray)
        {
            if (taskStatusDetails.IsCompleted)
            {
                if (taskStatusDetails.State == TaskState.Cancelled)
                {
                    var cancelledTask = GetLastChildTaskWithStatus(activityLogArray, "Cancelled");
                    if (cancelledTask != null)
                    {
                        taskStatusDetails.CancelledTask = cancelledTask;
                    }
                }

                if (taskStatusDetails.State == TaskState.Cancelling)
                {
                    var cancellingTask = GetLastChildTaskWithStatus(activityLogArray, "Cancelling");
                    if (cancellingTask != null)
                    {
                        taskStatusDetails.CancellingTask = cancellingTask;
                    }
                }

                // A task that finished successfully but reports warnings or errors is also
                // searched for Failed steps.
                if (!taskStatusDetails.FinishedSuccessfully || taskStatusDetails.HasWarningsOrErrors)
                {
                    var failedTasks = GetChildTasksWithStatus(activityLogArray, "Failed");
                    taskStatusDetails.FailedTasks = failedTasks;
                }

                if (taskStatusDetails.HasWarningsOrErrors)
                {
                    var tasksWithWarnings = GetChildTasksWithStatus(activityLogArray, "SuccessWithWarning");
                    taskStatusDetails.TasksWithWarnings = tasksWithWarnings;
                }
            }
            else
            {
                // Running is preferred, and Pending is looked up only when no step is running, so
                // at most one of RunningTask and PendingTask is set.
                var runningTask = GetLastChildTaskWithStatus(activityLogArray, "Running");
                if (runningTask == null)
                {
                    var pendingTask = GetLastChildTaskWithStatus(activityLogArray, "Pending");
                    if (pendingTask != null)
                    {
                        taskStatusDetails.PendingTask = pendingTask;
                    }
                }
                else
                {
                    taskStatusDetails.RunningTask = runningTask;
                }
            }
        }

        /// <summary>
        /// Makes the same decisions as the JArray overload, applied to a single ActivityLog root
        /// whose direct children are the first level searched.
        /// </summary>
        private static void SetCurrentTask(DeploymentTaskStatusDetails taskStatusDetails, JToken activityLogProp)
        {
            if (taskStatusDetails.IsCompleted)
            {
                if (taskStatusDetails.State == TaskState.Cancelled)
                {
                    var cancelledTask = GetLastChildTaskWithStatus(activityLogProp, "Cancelled");
                    if (cancelledTask != null)
                    {
                        taskStatusDetails.CancelledTask = cancelledTask;
                    }
                }

                if (taskStatusDetails.State == TaskState.Cancelling)
                {
                    var cancellingTask = GetLastChildTaskWithStatus(activityLogProp, "Cancelling");
                    if (cancellingTask != null)
                    {
                        taskStatusDetails.CancellingTask = cancellingTask;
                    }
                }

                if (!taskStatusDetails.FinishedSuccessfully || taskStatusDetails.HasWarningsOrErrors)
                {
                    var failedTasks = GetChildTasksWithStatus(activityLogProp, "Failed");
                    taskStatusDetails.FailedTasks = failedTasks;
                }

                if (taskStatusDetails.HasWarningsOrErrors)
                {
                    var tasksWithWarnings = GetChildTasksWithStatus(activityLogProp, "SuccessWithWarning");
                    taskStatusDetails.TasksWithWarnings = tasksWithWarnings;
                }
            }
            else
            {
                var runningTask = GetLastChildTaskWithStatus(activityLogProp, "Running");
                if (runningTask == null)
                {
                    var pendingTask = GetLastChildTaskWithStatus(activityLogProp, "Pending");
                    if (pendingTask != null)
                    {
                        taskStatusDetails.PendingTask = pendingTask;
                    }
                }
                else
                {
                    taskStatusDetails.RunningTask = runningTask;
                }
            }
        }

        /// <summary>
        /// Posts build information for a package version and returns the Id of the created record.
        /// Only HTTP 201 Created counts as success; any other status, including 200, is treated as
        /// a failure. A null buildInformation returns null without making a request.
        /// </summary>
        public string CreateBuildInformation(string projectId, string packageId, string releaseVersionNumber, IBuildInformation buildInformation, OctopusDeployOverwriteMode overwriteMode)
        {
            if (buildInformation == null)
            {
                return null;
            }

            CheckClientSetUp();

            // The anonymous object is serialised as the JSON body. OverwriteMode is sent as the
            // enum member's name rather than its numeric value; Enum.GetName gives null for a
            // value that is not a defined member.
            var buildInformationBundle = new
            {
                OctopusBuildInformation = buildInformation,
                OverwriteMode = Enum.GetName(typeof(OctopusDeployOverwriteMode), overwriteMode),
                PackageId = packageId,
                IsEnabled = true,
                Version = releaseVersionNumber
            };

            var request = new RestRequest();
            request.Resource = $"{_spaceRoute}/build-information";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST;
            request.AddJsonBody(buildInformationBundle);

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    var messageText = $"An error occurred while posting build information to Octopus Deploy for the project '{projectId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                JObject jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while posting build information to Octopus Deploy for the project '{projectId}'. The response from the server was null");
                    return null;
                }

                // A 201 body without an Id gives null with no message.
                var build = jObject["Id"]?.Value<string>();

                return build;
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while posting build information to Octopus Deploy for the project '{projectId}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Creates a release with the given version, channel, package selections and notes, and
        /// returns the new release Id. deploymentPackageVersions must not be null: ToArray runs
        /// before the try block, so a null list throws to the caller. Only 201 Created counts as
        /// success. A blank project id or version returns null without making a request.
        /// </summary>
        public string CreateRelease(string projectId, string channelId, string releaseVersionNumber, List<PackageVersion> deploymentPackageVersions, string releaseNotes)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(releaseVersionNumber))
            {
                return null;
            }

            CheckClientSetUp();

            // channelId is sent as given, including when it is null or blank.
            var releaseBundle = new
            {
                ProjectId = projectId,
                Version = releaseVersionNumber,
                SelectedPackages = deploymentPackageVersions.ToArray(),
                ReleaseNotes = releaseNotes,
                ChannelId = channelId
            };

            var request = new RestRequest();
            request.Resource = $"{_spaceRoute}/releases";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST;
            request.AddJsonBody(releaseBundle);

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    var messageText = $"An error occurred while creating an Octopus Deploy release for the project '{projectId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                JObject jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while creating an Octopus Deploy release for the project '{projectId}'. The response from the server was null");
                    return null;
                }

                var releaseId = jObject["Id"]?.Value<string>();

                return releaseId;
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while creating an Octopus Deploy release for the project '{projectId}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Starts a deployment of a release to one environment and returns the server's task id,
        /// which is the id GetDeploymentTaskStatusDetails takes. specificMachineIds may be an empty
        /// list, as GetMachineIds returns when no machines were named. deploymentActionType is used
        /// only inside the error messages, after the word "while".
        /// </summary>
        public string DeployRelease(string projectId, string releaseId, string deployToEnvironmentId, List<string> specificMachineIds, bool forcePackageDownload, bool forceRedeployment, string deploymentActionType)
        {
            CheckClientSetUp();

            var deployReleaseDetails = new
            {
                EnvironmentId = deployToEnvironmentId,
                ReleaseId = releaseId,
                ForcePackageDownload = forcePackageDownload,
                SpecificMachineIds = specificMachineIds,
                ForcePackageRedeployment = forceRedeployment
            };

            var request = new RestRequest();
            // With no space route, the path is "/deployments"; otherwise it is prefixed with the
            // space.
            request.Resource = string.IsNullOrWhiteSpace(_spaceRoute) ? "/deployments" : $"{_spaceRoute}/deployments";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.POST;
            request.AddJsonBody(deployReleaseDetails);

            try
            {
                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    var messageText = $"An error occurred while {deploymentActionType} an Octopus Deploy release with id '{releaseId}' for the project with id '{projectId}' to the environment with id '{deployToEnvironmentId}'. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                JObject jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while {deploymentActionType} an Octopus Deploy release with id '{releaseId}' for the project with id '{projectId}' to the environment with id '{deployToEnvironmentId}'. The response from the server was null");
                    return null;
                }

                // The task id comes from TaskId; if TaskId is absent the result is null with no
                // message.
                var taskId = jObject["TaskId"]?.Value<string>();

                return taskId;
            }
            catch (Exception ex)
            {
                var messageText = $"An error occurred while {deploymentActionType} an Octopus Deploy release with id '{releaseId}' for the project with id '{projectId}' to the environment with id '{deployToEnvironmentId}': {ex.Message}";
                Messages.Add(messageText);
            }

            return null;
        }

        /// <summary>
        /// Finds which release of a project is on an environment according to the dashboard. Items
        /// are filtered to those with the given EnvironmentId and ProjectId (exact and
        /// case-sensitive) that also have a ReleaseVersion. The one with the highest NuGet version
        /// is taken and its ReleaseId returned. There is no try block here, so a ReleaseVersion
        /// that cannot be parsed throws to the caller.
        /// </summary>
        public string GetCurrentEnvironmentRelease(string projectId, string environmentId)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(environmentId))
            {
                return null;
            }

            CheckClientSetUp();

            var request = new RestRequest();
            request.Resource = $"{_spaceRoute}/dashboard";
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var response = _client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var messageText = $"An error occurred while getting release details from the Octopus Deploy dashboard. The response from the server was: {response.Content}.";
                if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                {
                    messageText += $" Error message: {response.ErrorMessage}";
                    if (response.ErrorMessage.Contains("SSL/TLS"))
                    {
                        // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                        messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                    }
                }

                Messages.Add(messageText);
                return null;
            }

            var jObject = JObject.Parse(response.Content);
            if (jObject == null)
            {
                Messages.Add($"An error occurred while getting release details from the Octopus Deploy dashboard. The response from the server was null");
                return null;
            }

            var errorMessageToken = jObject["ErrorMessage"];
            if (errorMessageToken != null)
            {
                var errorMessage = errorMessageToken.Value<string>();
                Messages.Add($"An error occurred while getting release details from the Octopus Deploy dashboard. The server returned the following error message: {errorMessage}");
                return null;
            }

            var jArray = (JArray)jObject["Items"];
            if (jArray == null || jArray.Count == 0)
            {
                return null;
            }

            // Example: two matching items with ReleaseVersion 1.9.0 and 1.10.0 give the ReleaseId
            // of 1.10.0. A winning item without a ReleaseId gives null.
            var releaseIdToken = jArray
                .Where(item => item["EnvironmentId"] != null && item["ProjectId"] != null && item["ReleaseVersion"] != null && item["EnvironmentId"].Value<string>() == environmentId && item["ProjectId"].Value<string>() == projectId)
                .OrderByDescending((matchingItem) => NuGetVersion.Parse(matchingItem["ReleaseVersion"].Value<string>())).FirstOrDefault()?["ReleaseId"];
            if (releaseIdToken == null)
            {
                return null;
            }

            return releaseIdToken.Value<string>();
        }


        /// <summary>
        /// Resolves one environment name to an id, ignoring case under the current culture. Pages
        /// are fetched as in GetLatestReleaseVersion, but each page is searched as it arrives and
        /// the method returns at the first match. Later pages are requested only when earlier ones
        /// had no match. Returns null when no page matches.
        /// </summary>
        public string GetEnvironmentId(string environmentName)
        {
            // The client check comes first, so Messages is cleared before the blank-name message
            // is added and that message survives.
            CheckClientSetUp();

            if (string.IsNullOrWhiteSpace(environmentName))
            {
                Messages.Add($"No environment name was supplied");
                return null;
            }

            var request = new RestRequest();
            var baseResource = $"{_spaceRoute}/environments";
            request.Resource = baseResource;
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var totalResults = -1;
            JArray environmentsItems = new JArray();
            while (totalResults == -1 || environmentsItems.Count < totalResults)
            {
                if (environmentsItems.Count > 0)
                {
                    request.Resource = $"{baseResource}?skip={environmentsItems.Count}";
                }

                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy environments. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy environments. The response from the server was null");
                    return null;
                }

                var errorMessageToken = jObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while retrieving the Octopus Deploy environments: {errorMessage}");
                    return null;
                }

                var totalResultsToken = jObject["TotalResults"];
                totalResults = totalResultsToken == null ? 0 : totalResultsToken.Value<int>();

                var environments = (JArray)jObject["Items"];
                if (environments == null)
                {
                    return null;
                }

                // The first item on this page whose Name matches wins. If that item lacks an Id,
                // the search moves on to later pages.
                var environmentToken = environments.Where(e =>
                {
                    string name = e["Name"].Value<string>();
                    return string.Equals(environmentName, name, StringComparison.CurrentCultureIgnoreCase);
                }).FirstOrDefault();
                if (environmentToken != null)
                {
                    var envToken = environmentToken["Id"];
                    if (envToken != null)
                    {
                        return envToken.Value<string>();
                    }
                }

                // Only pages without a match are appended, and their count sets the next skip
                // value.
                if (environments != null)
                {
                    environmentsItems.AddRange(environments);
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves a channel name to an id within one project, using the same page-by-page search
        /// as GetEnvironmentId. Names are matched ignoring case under the current culture, the
        /// method returns early at the first page with a match, and it returns null when nothing
        /// matches.
        /// </summary>
        public string GetChannelId(string projectId, string channelName)
        {
            CheckClientSetUp();

            if (string.IsNullOrWhiteSpace(channelName))
            {
                Messages.Add($"No channel name was supplied");
                return null;
            }

            var request = new RestRequest();
            // Channels are listed per project, so projectId must be the project's id, such as the
            // one GetProjectDetails returns.
            var baseResource = $"{_spaceRoute}/projects/{projectId}/channels";
            request.Resource = baseResource;
            request.AddHeader("X-Octopus-ApiKey", _apiKey);
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;

            var totalResults = -1;
            JArray channel = new JArray();
            while (totalResults == -1 || channel.Count < totalResults)
            {
                if (channel.Count > 0)
                {
                    request.Resource = $"{baseResource}?skip={channel.Count}";
                }

                var response = _client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var messageText = $"An error occurred while retrieving Octopus Deploy channels. The response from the server was: {response.Content}.";
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        messageText += $" Error message: {response.ErrorMessage}";
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            // See https://stackoverflow.com/questions/8651352/ssl-tls-error-could-not-create-ssl-tls-secure-channel
                            messageText += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    Messages.Add(messageText);
                    return null;
                }

                var jObject = JObject.Parse(response.Content);
                if (jObject == null)
                {
                    Messages.Add($"An error occurred while retrieving Octopus Deploy channels. The response from the server was null");
                    return null;
                }

                var errorMessageToken = jObject["ErrorMessage"];
                if (errorMessageToken != null)
                {
                    var errorMessage = errorMessageToken.Value<string>();
                    Messages.Add($"An error occurred while retrieving the Octopus Deploy channels: {errorMessage}");
                    return null;
                }

                var totalResultsToken = jObject["TotalResults"];
                totalResults = totalResultsToken == null ? 0 : totalResultsToken.Value<int>();

                var channels = (JArray)jObject["Items"];
                if (channels == null)
                {
                    return null;
                }

                // Only the first matching item on a page is considered. A match without an Id
                // falls through to the next page.
                var channelToken = channels.Where(e =>
                {
                    string name = e["Name"].Value<string>();
                    return string.Equals(channelName, name, StringComparison.CurrentCultureIgnoreCase);
                }).FirstOrDefault();
                if (channelToken != null)
                {
                    var chanToken = channelToken["Id"];
                    if (chanToken != null)
                    {
                        return chanToken.Value<string>();
                    }
                }

                if (channels != null)
                {
                    channel.AddRange(channels);
                }
            }

            return null;
        }
    }
}
