/*
 * Drives GitHub's REST release endpoints through one RestSharp client: it creates, edits or
 * deletes a release by tag, lists a release's assets, uploads files as assets, and deletes single
 * assets or tags. SetupClient has to run first, because it builds the client and chooses the basic
 * or token authentication that all later requests reuse. PostReleaseOperation stores the release
 * id and upload URL from GitHub's reply, and GetExistingReleaseAssets and UploadReleaseAssets read
 * those fields, so they depend on an earlier create or edit on the same instance. Each call
 * brackets its work in a start/finish message group, and most failures are logged and returned as
 * Result.Failure rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Utils;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using Continua.Shared.Logging;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.EventHandlers.GitHub
{
    /// <summary>
    /// One instance carries the client, the credentials and the current release from call to call.
    /// Owner and repository name are fixed at construction and are pasted into every resource path
    /// as given.
    /// </summary>
    public class GitHubManager
    {
        /// <summary>
        /// Receives build-log messages only through SendLogMessage, which drops them when
        /// _logBuildMessages is false.
        /// </summary>
        private readonly IBuildEventHandlerExecutionContext _context;

        private readonly int _buildId;
        private readonly string _owner;
        private readonly string _repositoryName;
        /// <summary>
        /// Created in SetupClient with the API URL as its base. UploadReleaseAssets later replaces
        /// the base with the upload host, and that base then holds for every later request on this
        /// instance until SetupClient runs again.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Empty when basic auth was chosen. Each request method adds an 'Authorization: token ...'
        /// header only when this is non-empty.
        /// </summary>
        private string _accesstoken;
        /// <summary>
        /// Used only in messages. Requests go to the client's BaseUrl instead.
        /// </summary>
        private string _gitHubUrl;
        /// <summary>
        /// Taken from the upload_url field of a create or edit reply. UploadReleaseAssets keeps
        /// only its scheme, host and port.
        /// </summary>
        private string _gitHubUploadUrl;
        /// <summary>
        /// Release id as text. PostReleaseOperation clears it on entry, then fills it from the tag
        /// lookup (edit, delete) or from the reply's id field (create, edit).
        /// GetExistingReleaseAssets and the upload methods build their paths from it.
        /// </summary>
        private string _releaseId;
        private readonly bool _logBuildMessages;

        public GitHubManager(IBuildEventHandlerExecutionContext context, int buildId, string owner, string repositoryName, bool logBuildMessages)
        {
            _context = context;
            _buildId = buildId;
            _repositoryName = repositoryName;
            _owner = owner;
            _logBuildMessages = logBuildMessages;
            // Starts empty, so the asset methods report a missing release id until
            // PostReleaseOperation has filled it.
            _releaseId = string.Empty;
        }

        /// <summary>
        /// Returns false when the URL is blank or is not absolute after trimming. The client and
        /// _gitHubUrl are assigned before that check, so both are replaced even when false is
        /// returned. _gitHubUrl keeps the untrimmed text for use in messages.
        /// </summary>
        public bool SetupClient(string gitHubUrl, string username, string pwd, string accessToken)
        {
            _gitHubUrl = gitHubUrl;
            _client = new RestClient();

            Uri gitHubRestUri;

            if (string.IsNullOrWhiteSpace(gitHubUrl) || !(Uri.TryCreate(gitHubUrl.Trim(), UriKind.Absolute, out gitHubRestUri)))
            {
                return false;
            }

            _client.BaseUrl = gitHubRestUri;
            _client.UserAgent = "ContinuaCI";

            // Cleared on each setup so that a token from an earlier call is not kept once basic
            // auth is chosen.
            _accesstoken = string.Empty;

            // Basic auth needs both values to be non-empty. A username with an empty password, for
            // example, falls through to the token branch, and if accessToken is empty too, no
            // credentials are sent at all.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(pwd))
            {
                _client.Authenticator = new HttpBasicAuthenticator(username, pwd);
            }
            else
            {
                _accesstoken = accessToken;
            }

            return true;
        }

        /// <summary>
        /// Every build-log message in this class passes through here. Debug-log writes through
        /// Log.Write do not, and they happen whatever the flag says.
        /// </summary>
        private void SendLogMessage(Message message)
        {
            if (_logBuildMessages)
            {
                _context.SendLogMessage(message);
            }
        }

        /// <summary>
        /// For edit and delete it first looks up the release id, then sends a single request whose
        /// path, verb and expected status depend on the operation. Any other status, or an
        /// exception, yields Failure. For create and edit, the reply's id and upload_url are stored
        /// for the asset methods. Throws ValidationException when no client has been created.
        /// </summary>
        public Result PostReleaseOperation(GitHubReleaseOperationType operation, string tagName, string releaseName, string commit, string description, bool isDraft, bool isPrerelease, bool warnOnlyForMissingReleaseErrors)
        {
            if (_client == null)
            {
                throw new ValidationException("Attempt to post before setting up rest client");
            }

            // Cleared first, so a create that fails or a lookup that finds nothing leaves no id
            // from an earlier call.
            _releaseId = string.Empty;

            if (operation != GitHubReleaseOperationType.CreateNewRelease)
            {
                // GetReleaseIdByTagName returns null on not found, on any other failed request, on
                // a reply without an id, and on exceptions. The whitespace check below covers all
                // of these cases.
                _releaseId = GetReleaseIdByTagName(tagName, warnOnlyForMissingReleaseErrors);

                if (string.IsNullOrWhiteSpace(_releaseId))
                {
                    // No request is sent in this case. With warnOnlyForMissingReleaseErrors set,
                    // editing or deleting a release that does not exist counts as Success, and the
                    // caller carries on.
                    SendLogMessage(new Message(warnOnlyForMissingReleaseErrors ? MessageStatusType.Warning : MessageStatusType.Error, "The release id was not found for tag name '" + tagName + "'", true));

                    return warnOnlyForMissingReleaseErrors ? Result.Success : Result.Failure;
                }
            }

            // These defaults only survive for an operation value that none of the cases below
            // matches; the resource then stays empty and 200 is expected.
            Method method = Method.POST;

            string resource = string.Empty;
            string operationBegin = string.Empty;
            string operationOK = string.Empty;
            HttpStatusCode expectedCreationCode = HttpStatusCode.OK;

            // For owner 'o', repository 'r' and release id '42': create is POST
            // /repos/o/r/releases expecting 201, edit is PATCH /repos/o/r/releases/42 expecting
            // 200, and delete is DELETE /repos/o/r/releases/42 expecting 204.
            switch (operation)
            {
                case GitHubReleaseOperationType.CreateNewRelease:
                    resource = "/repos/" + _owner + "/" + _repositoryName + "/releases";
                    method = Method.POST;
                    operationBegin = "Creating release";
                    operationOK = "Release created OK";
                    expectedCreationCode = HttpStatusCode.Created;
                    break;

                case GitHubReleaseOperationType.EditExistingRelease:
                    resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/" + _releaseId;
                    method = Method.PATCH;
                    operationBegin = "Updating release " + _releaseId;
                    operationOK = "Release " + _releaseId + " updated OK";
                    expectedCreationCode = HttpStatusCode.OK;
                    break;

                case GitHubReleaseOperationType.DeleteExistingRelease:
                    resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/" + _releaseId;
                    method = Method.DELETE;
                    operationBegin = "Deleting release " + _releaseId;
                    operationOK = "Release " + _releaseId + " deleted OK";
                    expectedCreationCode = HttpStatusCode.NoContent;
                    break;
            }

            bool success = false;

            // The group is opened before the try so the finally always closes it. It is marked
            // Success only when success was set just before returning.
            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, operationBegin));

            try
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "TagName : " + tagName, true));

                // The id is known only for edit and delete, and delete sends no release fields, so
                // only the values that matter for the operation are logged.
                if (operation != GitHubReleaseOperationType.CreateNewRelease)
                {
                    SendLogMessage(new Message(MessageStatusType.Information, "Id : " + _releaseId, true));
                }

                if (operation != GitHubReleaseOperationType.DeleteExistingRelease)
                {
                    SendLogMessage(new Message(MessageStatusType.Information, "Commit : " + commit, true));
                    SendLogMessage(new Message(MessageStatusType.Information, "Name : " + releaseName, true));
                    SendLogMessage(new Message(MessageStatusType.Information, "Description : " + description, true));
                    SendLogMessage(new Message(MessageStatusType.Information, "IsDraft : " + isDraft.ToString(), true));
                    SendLogMessage(new Message(MessageStatusType.Information, "IsPrerelease : " + isPrerelease.ToString(), true));
                }

                RestRequest request = new RestRequest
                {
                    Resource = resource
                };

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                request.RequestFormat = DataFormat.Json;
                request.Method = method;

                // Delete sends no body. Create and edit send the same six fields, so an edit sends
                // every field rather than only the ones that changed.
                if (operation != GitHubReleaseOperationType.DeleteExistingRelease)
                {
                    var body = new { tag_name = tagName, target_commitish = commit, name = releaseName, body = description, draft = isDraft, prerelease = isPrerelease };
                    request.AddJsonBody(body);
                }

                // HTTP error statuses come back in the response rather than as exceptions, so the
                // status comparison below is the main failure check.
                IRestResponse response = _client.Execute(request);

                // Only the one expected status passes. A create answered with 200 instead of 201,
                // for example, is still treated as a failure.
                if (response.StatusCode != expectedCreationCode)
                {
                    string msg = "An error occurred while sending request to GitHub url " + _gitHubUrl + ". Status: " + response.StatusDescription + ". Response: " +
                                 response.Content + ".";

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        msg = msg + " Error message: " + response.ErrorMessage;

                        // The hint about cryptographic settings is added only when the error text
                        // contains 'SSL/TLS'. The same check is repeated in each request method.
                        if(response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    Log.Write.Debug("GitHub Release", "Error: " + msg);

                    return Result.Failure;
                }

                // For create and edit, a reply body that is not JSON makes JObject.Parse throw.
                // That lands in the catch and turns a request GitHub accepted into Failure.
                if (operation != GitHubReleaseOperationType.DeleteExistingRelease)
                {
                    JObject outputObject = JObject.Parse(response.Content);

                    if (outputObject != null)
                    {
                        JToken outputToken = outputObject["upload_url"];
                        if (outputToken != null)
                        {
                            _gitHubUploadUrl = outputToken.Value<string>();
                        }

                        outputToken = outputObject["id"];
                        if (outputToken != null)
                        {
                            // Value<string> turns the numeric id into text, so 42 becomes "42". On
                            // an edit this overwrites the looked-up id with the one in the reply.
                            _releaseId = outputToken.Value<string>();
                        }
                    }
                }                

                SendLogMessage(new Message(MessageStatusType.Success, operationOK, true));

                success = true;

                return Result.Success;
            }
            catch (Exception ex)
            {
                // The catch leaves success false, so the finally closes the group as Error and
                // control falls through to the Failure return after the block.
                string msg = string.Empty;

                switch (operation) {
                    case GitHubReleaseOperationType.CreateNewRelease:
                        msg = "Error creating new release using GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;
                        break;

                    case GitHubReleaseOperationType.EditExistingRelease:
                        msg = "Error updating release using GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;
                        break;

                    case GitHubReleaseOperationType.DeleteExistingRelease:
                        msg = "Error deleting release using GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;
                        break;
                }

                SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                Log.Write.Debug("GitHub Status", "Error: " + msg);                
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }

            return Result.Failure;
        }

        /// <summary>
        /// Returns a map from asset file name to asset id for the release stored by
        /// PostReleaseOperation. Every failure, including a missing release id, ends with an empty
        /// or partial map plus a log message, so the result alone does not tell a failure apart
        /// from a release with no assets.
        /// </summary>
        public IDictionary<string, string> GetExistingReleaseAssets()
        {
            Dictionary<string, string> existingReleaseAssets = new Dictionary<string, string>();

            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Listing existing release assets"));

            bool success = false;

            try
            {
                // This return runs inside the try, so the finally still closes the group, with
                // Error status.
                if (string.IsNullOrEmpty(_releaseId))
                {
                    SendLogMessage(new Message(MessageStatusType.Error, "No release id was found in the response from GitHub", true));
                    return existingReleaseAssets;
                }

                // For example, owner 'o', repository 'r' and release '42' give GET
                // /repos/o/r/releases/42/assets.
                string resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/" + _releaseId + "/assets";

                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "ReleaseId : " + _releaseId, true));

                RestRequest request = new RestRequest
                {
                    RequestFormat = DataFormat.Json,
                    Method = Method.GET,
                    Resource = resource
                };

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                IRestResponse response = _client.Execute(request);

                // Unlike the other request methods, a bad status here is logged as a warning and
                // returns an empty map.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    string msg = "An error occurred while getting list of existing resource assets. Status: " + response.StatusDescription + ". Response: " + response.Content + ".";

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        msg = msg + " Error message: " + response.ErrorMessage;
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Warning, msg, true));
                    Log.Write.Debug("GitHub Release", "Warning: " + msg);
                    return existingReleaseAssets;
                }

                // JArray.Parse throws when the body is not a JSON array, and the catch reports
                // that as a warning. The null check below is a second guard.
                JArray assetsArray = JArray.Parse(response.Content);
                if (assetsArray == null)
                {
                    SendLogMessage(new Message(MessageStatusType.Warning, "Could not parse array of assets from response. Response: {0}", response.Content)); 
                    return existingReleaseAssets;
                }

                foreach (var item in assetsArray)
                {
                    string file = string.Empty;
                    string id = string.Empty;

                    JToken outputToken = item["name"];
                    if (outputToken != null)
                    {
                        file = outputToken.Value<string>();
                    }

                    outputToken = item["id"];
                    if (outputToken != null)
                    {
                        id = outputToken.Value<string>();
                    }

                    // Items missing either the name or the id are skipped. A name seen twice makes
                    // Add throw; the catch then logs a warning and the method returns the entries
                    // gathered so far.
                    if (!string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(id))
                    {
                        existingReleaseAssets.Add(file, id);                        
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                string msg = "An error occurred while getting list of existing resource assets from GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;
                SendLogMessage(new Message(MessageStatusType.Warning, msg, true));
                Log.Write.Debug("GitHub Release", "Error: " + msg);
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }

            return existingReleaseAssets;
        }

        /// <summary>
        /// Uploads the files in order and stops at the first one that returns false. Only a failed
        /// upload with warnOnlyForUploadErrors=false returns false, so in that case the result is
        /// Failed. With warnOnlyForUploadErrors=true every file is attempted and the
        /// result is Success. There is no catch, so exceptions from enumerating artifactFiles reach
        /// the caller after the group is closed.
        /// </summary>
        public Result UploadReleaseAssets(IEnumerable<string> artifactFiles, bool warnOnlyForUploadErrors)
        {
            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Uploading assets"));

            bool success = false;

            try
            {
                // Both values are filled by PostReleaseOperation from a create or edit reply. If
                // either is missing, nothing is uploaded and Failure is returned.
                if (string.IsNullOrEmpty(_releaseId))
                {
                    SendLogMessage(new Message(MessageStatusType.Error, "No release id was found in the response from GitHub", true));
                    return Result.Failure;
                }

                if (string.IsNullOrWhiteSpace(_gitHubUploadUrl))
                {
                    SendLogMessage(new Message(MessageStatusType.Error, "No upload url was found in the response from GitHub", true));
                    return Result.Failure;
                }

                Uri uploadUri;

                // The stored URL is parsed first so its authority can be extracted. If it is not
                // absolute, the upload stops with Failure.
                if (!(Uri.TryCreate(_gitHubUploadUrl, UriKind.Absolute, out uploadUri)))
                {
                    string msg = "The GitHub upload url " + _gitHubUploadUrl + " is not a valid url!";
                    SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    return Result.Failure;
                }

                // GetLeftPart(UriPartial.Authority) keeps only scheme, host and port, dropping the
                // path and any template or query part of upload_url. UploadReleaseAsset adds the
                // full resource path against this base.
                string baseUploadURL = uploadUri.GetLeftPart(UriPartial.Authority);
                Uri gitHubUploadBaseUri;

                if (!(Uri.TryCreate(baseUploadURL, UriKind.Absolute, out gitHubUploadBaseUri)))
                {
                    string msg = "The GitHub upload url " + _gitHubUploadUrl + " is not a valid url!";
                    SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    return Result.Failure;
                }

                // Later requests on this instance, of any kind, also go to this base until
                // SetupClient sets the API URL again.
                _client.BaseUrl = gitHubUploadBaseUri;            

                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "ReleaseId : " + _releaseId, true));
                SendLogMessage(new Message(MessageStatusType.Information, "BaseUploadUrl : " + baseUploadURL, true));

                // When the loop returns Failure partway through, files uploaded before it stay on
                // the release; nothing is removed.
                foreach (string file in artifactFiles)
                {
                    if (!UploadReleaseAsset(file, warnOnlyForUploadErrors))
                    {
                        SendLogMessage(new Message(MessageStatusType.Warning, "The artifact file '" + file + "' was not uploaded", true));
                        return Result.Failure;
                    }
                }

                success = true;

                return Result.Success;
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }
        }

        /// <summary>
        /// Sends DELETE /repos/{owner}/{repo}/releases/assets/{assetId} and expects 204. The id has
        /// the same text form that GetExistingReleaseAssets stores. An exception is logged only as
        /// a warning, yet the result is still Failure.
        /// </summary>
        public Result DeleteExistingReleaseAsset(string assetId, string assetName)
        {
            string resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/assets/" + assetId;

            bool success = false;

            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Deleting asset"));

            try
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "AssetId : " + assetId, true));
                SendLogMessage(new Message(MessageStatusType.Information, "AssetName : " + assetName, true));

                RestRequest request = new RestRequest
                {
                    RequestFormat = DataFormat.Json,
                    Method = Method.DELETE,
                    Resource = resource
                };

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                IRestResponse response = _client.Execute(request);

                // Any status other than 204 is Failure, even another 2xx code.
                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    string msg = "An error occurred while sending a delete release request to GitHub url " + _gitHubUrl + ". Status: " + response.StatusDescription + ". Response: " + response.Content + ".";

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        msg = msg + " Error message: " + response.ErrorMessage;
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    Log.Write.Debug("GitHub Release", "Error: " + msg);
                    return Result.Failure;
                }

                SendLogMessage(new Message(MessageStatusType.Success, "Asset {0} deleted.", assetName));

                success = true;

                return Result.Success;
            }
            catch (Exception ex)
            {
                string msg = "Error deleting asset from GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;

                SendLogMessage(new Message(MessageStatusType.Warning, msg, true));
                Log.Write.Debug("GitHub Release", "Error: " + msg);
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }

            return Result.Failure;
        }

        /// <summary>
        /// Deletes the tag's git reference with DELETE
        /// /repos/{owner}/{repo}/git/refs/tags/{tagName} and expects 204. For example, tag 'v1.0'
        /// gives /repos/o/r/git/refs/tags/v1.0. The name goes into the path as given, so any
        /// slashes in it become extra path segments.
        /// </summary>
        public Result DeleteGitTag(string tagName)
        {
            string resource = "/repos/" + _owner + "/" + _repositoryName + "/git/refs/tags/" + tagName;

            bool success = false;

            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Deleting tag"));

            try
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "TagName : " + tagName, true));

                RestRequest request = new RestRequest
                {
                    RequestFormat = DataFormat.Json,
                    Method = Method.DELETE,
                    Resource = resource
                };

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                IRestResponse response = _client.Execute(request);

                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    string msg = "An error occurred while sending a delete tag request to GitHub url " + _gitHubUrl + ". Status: " + response.StatusDescription + ". Response: " + response.Content + ".";

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        msg = msg + " Error message: " + response.ErrorMessage;
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    Log.Write.Debug("GitHub Release", "Error: " + msg);
                    return Result.Failure;
                }

                SendLogMessage(new Message(MessageStatusType.Success, "Tag {0} deleted.", tagName));

                success = true;

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Exceptions here are logged as errors, whereas DeleteExistingReleaseAsset logs
                // them as warnings. Both methods return Failure.
                string msg = "Error deleting tag from GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;

                SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                Log.Write.Debug("GitHub Release", "Error: " + msg);
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }

            return Result.Failure;
        }

        /// <summary>
        /// Uploads one file to the stored release and returns whether the caller should continue:
        /// true after 201 Created, otherwise the value of warnOnlyForUploadErrors. With that flag
        /// set, a failed upload and a successful one look the same to UploadReleaseAssets, and only
        /// the log tells them apart.
        /// </summary>
        private bool UploadReleaseAsset(string artifactFile, bool warnOnlyForUploadErrors)
        {
            bool success = false;

            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Uploading artifact file"));

            try
            {
                // Only the file name, without its folder, becomes the asset name, placed in the
                // query string as is. Two files with the same name in different folders therefore
                // map to the same asset name.
                string fileOnly = PathUtilities.GetFileName(artifactFile);

                string resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/" + _releaseId + "/assets?name=" + fileOnly;

                // The extension is lower-cased before the MIME lookup. The whole file is then read
                // into memory, so a missing or unreadable file throws into the catch.
                string mimeType = MimeType.GetByExtension(FileUtilities.GetExtension(artifactFile).ToLower());
                long fileSize = new FileInfo(artifactFile).Length;
                byte[] objUploadFile = File.ReadAllBytes(artifactFile);

                SendLogMessage(new Message(MessageStatusType.Information, "File : " + artifactFile, true));
                SendLogMessage(new Message(MessageStatusType.Information, "MimeType : " + mimeType, true));                
                SendLogMessage(new Message(MessageStatusType.Information, "FileSize : " + fileSize.ToString(), true));

                RestRequest request = new RestRequest
                {
                    RequestFormat = DataFormat.Json,
                    Method = Method.POST,
                    Resource = resource
                };

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                // The MIME type is sent as the Content-Type header and also goes with the raw file
                // bytes as the request body.
                request.AddHeader("Content-Type", mimeType);
                request.AddParameter(mimeType, objUploadFile, ParameterType.RequestBody);

                IRestResponse response = _client.Execute(request);

                // Any status other than 201 fails the upload. A 422 reply is examined further to
                // tell a name clash apart from other errors.
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    bool alreadyExistsError = false;

                    if (response.StatusCode == (HttpStatusCode)422)
                    {
                        // Only the first entry of the errors array is checked for the code
                        // 'already_exists'. A body that is not JSON, or an errors value that is
                        // not an array, throws into the catch instead.
                        JObject outputObject = JObject.Parse(response.Content);

                        if (outputObject != null)
                        {
                            JArray errors = (JArray)outputObject["errors"];
                            if (errors != null && errors.Count > 0)
                            {
                                JToken outputToken = errors.First["code"];
                                if (outputToken != null && outputToken.Value<string>() == "already_exists")
                                {
                                    alreadyExistsError = true;
                                }
                            }
                        }
                    }

                    string msg = string.Empty;

                    // The name-clash message points the user to the overwrite setting and leaves
                    // out the status and response text.
                    if (alreadyExistsError)
                    {
                        msg = "Cannot upload file " + artifactFile + " to GitHub release with id " + _releaseId +
                              " as it already exists. Set the 'Overwrite any existing release assets with the same name' to overwrite.";
                    }
                    else
                    {
                        msg = "An error occurred while uploading file " + artifactFile + " to GitHub release with id " + _releaseId + ". Status: " + response.StatusDescription + ". Response: " + response.Content + ".";

                        if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                        {
                            msg = msg + " Error message: " + response.ErrorMessage;
                            if (response.ErrorMessage.Contains("SSL/TLS"))
                            {
                                msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                            }
                        }
                    }

                    SendLogMessage(new Message(warnOnlyForUploadErrors ? MessageStatusType.Warning : MessageStatusType.Error, msg, true));
                    Log.Write.Debug("GitHub Release", "Error: " + msg);
                    // Returning the flag rather than false is what lets warn-only uploads move on
                    // to the next file.
                    return warnOnlyForUploadErrors;
                }

                success = true;

                return true;
            }
            catch (Exception ex)
            {
                string msg = "Error uploading file " + artifactFile + " to GitHub release with id " + _releaseId + ". Message: " + ex.Message;

                SendLogMessage(new Message(warnOnlyForUploadErrors ? MessageStatusType.Warning : MessageStatusType.Error, msg, true));
                Log.Write.Debug("GitHub Release", "Error: " + msg);
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }

            // Reached only after the catch. Since success is still false, the group has already
            // closed as Error, even when the message above was a warning.
            return warnOnlyForUploadErrors;
        }

        /// <summary>
        /// Sends GET /repos/{owner}/{repo}/releases/tags/{tagName} and returns the release id as
        /// text. It returns null when the status is not 200, when the body has no id, or when
        /// anything throws. warnOnlyForDeleteErrors only sets the severity of the not-found
        /// message; every other failure is logged as an error.
        /// </summary>
        private string GetReleaseIdByTagName(string tagName, bool warnOnlyForDeleteErrors)
        {
            string resource = "/repos/" + _owner + "/" + _repositoryName + "/releases/tags/" + tagName;
            bool success = false;

            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Getting release id"));

            try
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Owner : " + _owner, true));
                SendLogMessage(new Message(MessageStatusType.Information, "Repository : " + _repositoryName, true));
                SendLogMessage(new Message(MessageStatusType.Information, "TagName : " + tagName, true));

                RestRequest request = new RestRequest
                {
                    RequestFormat = DataFormat.Json,
                    Method = Method.GET
                };

                request.Resource = resource;

                if (!string.IsNullOrEmpty(_accesstoken))
                {
                    request.AddHeader("Authorization", "token " + _accesstoken);
                }

                IRestResponse response = _client.Execute(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        string msg = "Release with tag name " + tagName + " was not found at from GitHub url " + _gitHubUrl + ".";

                        SendLogMessage(new Message(warnOnlyForDeleteErrors ? MessageStatusType.Warning : MessageStatusType.Error, msg, true));
                        // The debug-log line is prefixed 'Warning' whatever severity went to the
                        // build log.
                        Log.Write.Debug("GitHub Release", "Warning: " + msg);

                        return null;
                    }
                    else
                    {
                        string msg = "An error occurred while request release details from GitHub url " + _gitHubUrl + ". Status: " + response.StatusDescription + ". Response: " + response.Content + ".";

                        if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                        {
                            msg = msg + " Error message: " + response.ErrorMessage;
                            if (response.ErrorMessage.Contains("SSL/TLS"))
                            {
                                msg += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";
                            }
                        }

                        SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                        Log.Write.Debug("GitHub Release", "Error: " + msg);

                        return null;
                    }
                }

                JObject outputObject = JObject.Parse(response.Content);
                if (outputObject == null)
                {
                    return null;
                }

                // A missing id returns null without a message of its own, and the group closes as
                // Error because success was never set.
                JToken outputToken = outputObject["id"];

                if (outputToken == null)
                {
                    return null;
                }

                string output = outputToken.Value<string>();

                SendLogMessage(new Message(MessageStatusType.Success, "Release id found for tag {0}: {1}.", tagName, output));

                success = true;

                return output;
            }
            catch (Exception ex)
            {
                string msg = "Error getting release id from GitHub API at " + _gitHubUrl + ". Message: " + ex.Message;

                SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                Log.Write.Debug("GitHub Release", "Error: " + msg);
            }
            finally
            {
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error));
            }
            // Reached only from the catch, because every path inside the try returns.
            return null;
        }
    }
}
