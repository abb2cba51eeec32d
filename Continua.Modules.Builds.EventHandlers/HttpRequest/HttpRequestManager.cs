/*
 * Sends one configured HTTP request through RestSharp, then copies values from the response body
 * into build variables. SetupClient must run first: it stores the base URL and creates the
 * RestClient that every later MakeRequest call uses. MakeRequest turns lists of "name=value"
 * strings into headers, parameters, cookies and file uploads. It executes the request, maps the
 * outcome to Result.Success or Result.Error and hands back the body. ParseResponse then takes that
 * body and, by data format, evaluates JsonPath or XPath expressions to set build variables. All
 * reporting goes through SendLogMessage, and the masked form of each entry is what gets logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Deserializers;
using RestSharp.Serialization.Json;

namespace Continua.Modules.Builds.EventHandlers.HttpRequest
{
    /// <summary>
    /// An instance pairs one execution context with one RestClient; calling SetupClient again
    /// replaces the client and base URL, and later MakeRequest calls use whichever was set last.
    /// </summary>
    public class HttpRequestManager
    {
        /// <summary>
        /// Receives the log messages that pass the filter in SendLogMessage. It also stores the
        /// build variables set by ParseJsonResponse and ParseXmlResponse, and supplies the
        /// workspace path used to anchor upload files.
        /// </summary>
        private readonly IBuildEventHandlerExecutionContext _context;
        /// <summary>
        /// Null until SetupClient runs; MakeRequest throws a ValidationException while it is still
        /// null.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Kept so that error messages can show the base URL in its masked form.
        /// </summary>
        private MaskedString _apiUrl;
        /// <summary>
        /// When false, only Warning and Error messages reach the build log; see SendLogMessage.
        /// </summary>
        private readonly bool _logBuildMessages;

        public HttpRequestManager(IBuildEventHandlerExecutionContext context, bool logBuildMessages)
        {
            _context = context;
            _logBuildMessages = logBuildMessages;
        }

        public bool SetupClient(MaskedString apiUrl, IAuthenticator authenticator, bool followRedirects, string bodyDateFormat)
        {
            _apiUrl = apiUrl;

            _client = new RestClient();

            Uri newUri;
            if (string.IsNullOrWhiteSpace(apiUrl?.Value) || !Uri.TryCreate(apiUrl.Value.Trim(), UriKind.Absolute, out newUri))
            {
                return false;
            }

            _client.BaseUrl = newUri;
            _client.UserAgent = "ContinuaCI";
            _client.FollowRedirects = followRedirects;

            // A null authenticator leaves the new client's Authenticator unset.
            if (authenticator != null)
            {
                _client.Authenticator = authenticator;
            }

            // Registers a factory for application/json so that RestSharp's JSON deserializer
            // parses dates with the given format; a blank format keeps the default handler.
            if (!string.IsNullOrWhiteSpace(bodyDateFormat))
            {
                _client.AddHandler("application/json", () =>
                {
                    var deserializer = new JsonDeserializer();
                    deserializer.DateFormat = bodyDateFormat;
                    return deserializer;
                });
            }

            return true;
        }

        /// <summary>
        /// Filters messages before they reach the context's log. Error and Warning messages always
        /// pass; every other type, including the Information-typed group start, passes only when
        /// _logBuildMessages is true.
        /// </summary>
        private void SendLogMessage(Message message)
        {
            if (_logBuildMessages || message.MessageType == MessageStatusType.Error || message.MessageType == MessageStatusType.Warning)
            {
                _context.SendLogMessage(message);
            }
        }

        /// <summary>
        /// Builds and sends one request, then maps the outcome to a Result. responseContent holds
        /// the body only when the status is listed in validResponseCodes and is empty otherwise.
        /// Order matters: a default content-type is chosen before the name=value lists are applied,
        /// the body is added last and only for methods other than GET and HEAD, and the call blocks
        /// until the response arrives.
        /// </summary>
        public Result MakeRequest(MaskedString resource, Method method, SuccessHttpStatusCode[] validResponseCodes, DataFormat dataFormat, MaskedString body, List<MaskedString> requestHeaders, List<MaskedString> postParameters, List<MaskedString> queryStringParameters, List<MaskedString> requestCookies, List<MaskedString> requestFiles, MaskedString fileParameterName, MaskedString fileContentType, bool alwaysMultipartFormData, bool warnOnlyForMissingResourceErrors, bool logRawResponse, CancellationToken cancellationToken, out string responseContent)
        {
            if (_client == null)
            {
                throw new ValidationException("Attempt to make request before setting up HTTP client");
            }

            if (resource == null)
            {
                throw new ValidationException("Missing resource");
            }

            // Assigned before the try so the out parameter has a value on every return path that
            // follows, including errors.
            responseContent = string.Empty;

            // Read only by the finally block to pick the status of the closing log group; it is
            // set just before the main success return.
            var success = false;

            // Opens a log group that the finally block closes on every exit from the try,
            // including early returns and caught exceptions.
            SendLogMessage(new MessageGroup(MessageGroupType.Start, MessageStatusType.Information, "Making HTTP request"));

            try
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Resource : " + resource.MaskedValue, true));
                SendLogMessage(new Message(MessageStatusType.Information, string.Format("Method : {0}", method), true));

                var request = new RestRequest();

                request.Resource = resource.Value;
                request.RequestFormat = dataFormat;

                // A null list and an empty list both count as no files.
                var containsFiles = (requestFiles?.Count ?? 0) > 0;

                //if client doesn't specify content type, then we must guess based on what the caller specified in the DataFormat option
                if (!ContainsContentHeader(requestHeaders))
                {
                    // This switch runs only when no entry in requestHeaders is named content-type.
                    // It adds to the caller's list object, so the new header is applied and logged
                    // by AddRequestHeaders like any other. With files present, the Json and Xml
                    // cases append a second content-type entry of multipart/form-data after the
                    // format one. An undefined DataFormat throws, and the catch below turns that
                    // into Result.Error.
                    switch (dataFormat)
                    {
                        case DataFormat.None:
                            break;
                        case DataFormat.Json:
                            requestHeaders.Add(new MaskedString { Value = "content-type=application/json" });

                            if (containsFiles)
                            {
                                requestHeaders.Add(new MaskedString { Value = "content-type=multipart/form-data" });
                            }

                            break;
                        case DataFormat.Xml:
                            requestHeaders.Add(new MaskedString { Value = "content-type=text/xml" });

                            if (containsFiles)
                            {
                                requestHeaders.Add(new MaskedString { Value = "content-type=multipart/form-data" });
                            }

                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(dataFormat), dataFormat, null);
                    }
                }

                request.Method = method;
                request.AlwaysMultipartFormData = alwaysMultipartFormData;

                // Each helper skips null lists and blank entries silently. Entries without '=' are
                // skipped with a warning, and each accepted entry is logged in masked form.
                AddRequestHeaders(request, requestHeaders);
                AddPostParameters(request, postParameters);
                AddQueryStringParameters(request, queryStringParameters);
                AddRequestCookies(request, requestCookies);
                AddRequestFiles(request, requestFiles, fileParameterName, fileContentType);

                // GET and HEAD never carry a body even when one is given. A blank body is skipped
                // too, and DataFormat.None logs a non-blank body but does not attach it.
                if (!method.In(Method.GET, Method.HEAD))
                {
                    if (!string.IsNullOrWhiteSpace(body?.Value))
                    {
                        SendLogMessage(new Message(MessageStatusType.Information, "Body : " + body.MaskedValue, true));

                        switch (dataFormat)
                        {
                            case DataFormat.None:
                                break;
                            case DataFormat.Json:
                                // The content type is passed as the parameter name, which is how a
                                // RequestBody parameter tells RestSharp the media type of the
                                // body.
                                request.AddParameter("application/json", body.Value, ParameterType.RequestBody);
                                break;
                            case DataFormat.Xml:
                                request.AddParameter("text/xml", body.Value, ParameterType.RequestBody);
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(dataFormat), dataFormat, null);
                        }
                    }
                }

                // Waits on the task synchronously; if the task faults or is cancelled, reading
                // Result throws and the catch block logs the message and returns Result.Error.
                var task = _client.ExecuteAsync(request, cancellationToken);
                var response = task.Result;

                string errorMessage;

                // A status code of 0 means RestSharp received no HTTP response at all, for example
                // when the connection could not be made; it fails before any status check.
                if (response.StatusCode == 0)
                {
                    errorMessage = "An error occurred while sending HTTP request to resource " + resource.MaskedValue + " at url " + _apiUrl.MaskedValue + ". No response was received.";
                    SendLogMessage(new Message(MessageStatusType.Error, errorMessage, true));
                    Log.Write.Debug("HTTP Request", "Error: " + errorMessage);
                    return Result.Error;
                }

                // A numeric status outside the HttpStatusCode enum, such as 599, is reported as
                // unknown and fails even if it is listed in validResponseCodes, because this check
                // runs first.
                if (!Enum.IsDefined(typeof(HttpStatusCode), response.StatusCode))
                {
                    errorMessage = $"An error occurred while sending HTTP request to resource {resource.MaskedValue} at url {_apiUrl.MaskedValue}. An unknown status code was received [{response.StatusCode}].";

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        errorMessage += " Error message: " + response.ErrorMessage;

                        // An error text containing "SSL/TLS" gets a hint about the server's
                        // allowed security protocols appended; the same hint is added in the
                        // general failure branch below.
                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            errorMessage += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";

                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Error, errorMessage, true));
                    Log.Write.Debug("HTTP Request", "Error: " + errorMessage);
                    return Result.Error;
                }

                // Compares on the underlying integer values, so a 204 response passes only if some
                // listed member has the integer value 204. An empty validResponseCodes array makes
                // every received response a failure.
                if (!validResponseCodes.Any(c => (int)c == (int)response.StatusCode))
                {
                    // With warnOnlyForMissingResourceErrors set, a 404 on DELETE or PATCH is
                    // logged as a warning and returns Result.Success; without it, the 404 is an
                    // error. A 404 on any other method, or a DELETE or PATCH failing with another
                    // status, falls through to the general error below.
                    if (method == Method.DELETE || method == Method.PATCH)
                    {
                        // if someone tries to delete or patch a non-existent resource, we want to handle that especially
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            errorMessage = "Not found status was returned when sending HTTP request to resource " + resource.MaskedValue + " at url " + _apiUrl.MaskedValue + ".";
                            SendLogMessage(new Message(warnOnlyForMissingResourceErrors ? MessageStatusType.Warning : MessageStatusType.Error, errorMessage, true));
                            Log.Write.Debug("HTTP Request", (warnOnlyForMissingResourceErrors ? "Warning" : "Error") + ": " + errorMessage);
                            // This Success return leaves responseContent empty, since the body is
                            // only copied out on a listed status.
                            return warnOnlyForMissingResourceErrors ? Result.Success : Result.Error;
                        }
                    }

                    // The general failure message includes the status description and the whole
                    // response body as received.
                    errorMessage = "An error occurred while sending HTTP request to resource " + resource.MaskedValue + " at url " + _apiUrl.MaskedValue + ". Status: " + response.StatusDescription + ". Response: " + response.Content;

                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        errorMessage += " Error message: " + response.ErrorMessage;

                        if (response.ErrorMessage.Contains("SSL/TLS"))
                        {
                            errorMessage += " This may be because your server allows weak cryptographic standards. You can restrict cryptographic standards by setting the Continua.Service.SecurityProtocolType app setting in the server configuration file to Tls|Tls11|Tls12";

                        }
                    }

                    SendLogMessage(new Message(MessageStatusType.Error, errorMessage, true));
                    Log.Write.Debug("HTTP Request", "Error: " + errorMessage);
                    return Result.Error;
                }

                // Reached only for a listed status; this is the body a caller can pass on to
                // ParseResponse.
                responseContent = response.Content;

                SendLogMessage(new Message(MessageStatusType.Success, "HTTP request was successful", true));

                if (logRawResponse)
                {
                    SendLogMessage(new Message(MessageStatusType.Information, "Raw response was: " + responseContent, true));
                }

                success = true;

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Handles anything thrown inside the try, such as an undefined DataFormat or a
                // failed or cancelled request task, then falls through to the final Result.Error.
                var errorMessage = "Error creating making a HTTP request to " + _apiUrl.MaskedValue + ". Message: " + ex.Message;
                SendLogMessage(new Message(MessageStatusType.Error, errorMessage, true));
                Log.Write.Debug("HTTP Request", "Error: " + errorMessage);
            }
            finally
            {
                // The closing status is Success only when the main success path set the flag.
                SendLogMessage(new MessageGroup(MessageGroupType.Finish, success ? MessageStatusType.Success : MessageStatusType.Error, string.Empty));
            }

            // Reached only through the catch block, since every path that completes inside the try
            // returns from it.
            return Result.Error;
        }

        /// <summary>
        /// True when any entry's name part, the text before the first '=', equals content-type
        /// ignoring case: "Content-Type=text/plain" matches, "X-Content-Type=a" does not. A null
        /// entry gives a null result, and the == true comparison treats that as no match.
        /// </summary>
        private bool ContainsContentHeader(List<MaskedString> requestHeaders)
        {
            string matchedValue;
            foreach (var header in requestHeaders)
            {
                if (header?.Value.SplitOnFirstMatch("=", out matchedValue).Equals("content-type", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies each "name=value" entry as a request header. Only the name is trimmed here; the
        /// value keeps any surrounding spaces, whereas the post-parameter, cookie, query-string and
        /// namespace helpers trim both parts.
        /// </summary>
        private void AddRequestHeaders(RestRequest request, List<MaskedString> requestHeaders)
        {
            if (requestHeaders == null)
            {
                return;
            }

            string headerValue;
            string headerName;
            string maskedHeaderValue;

            string matchedValue;

            foreach (var requestHeader in requestHeaders)
            {
                headerValue = requestHeader?.Value;

                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    if (headerValue.IndexOf("=", StringComparison.Ordinal) < 0)
                    {
                        var message = "The Request Header '" + headerValue + "' does not contain '=' and is not a valid name value pair";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        headerName = headerValue.SplitOnFirstMatch("=", out matchedValue);
                        headerValue = matchedValue;
                        headerName = headerName.Trim();

                        maskedHeaderValue = requestHeader.MaskedValue;

                        // A name beginning with '*' marks the entry for hiding in the log. If
                        // masking left the entry unchanged (MaskedValue equals Value), the log
                        // shows the name followed by =**********. The name is sent as it stands,
                        // with the asterisk still in it.
                        if (headerName.StartsWith("*"))
                        {
                            headerName = headerName.Trim();

                            if (maskedHeaderValue == requestHeader.Value)
                            {
                                maskedHeaderValue = headerName + "=" + "**********";
                            }
                        }

                        request.AddHeader(headerName, headerValue);
                        SendLogMessage(new Message(MessageStatusType.Information, "Header: " + maskedHeaderValue, true));
                    }
                }
            }
        }

        /// <summary>
        /// Adds each "name=value" entry as a RestSharp parameter with both parts trimmed. With no
        /// explicit parameter type, RestSharp chooses where the entry goes by method: the query
        /// string for GET, form data for methods with a body. Masking in the log follows the '*'
        /// rule of AddRequestHeaders.
        /// </summary>
        private void AddPostParameters(RestRequest request, List<MaskedString> postParameters)
        {
            if (postParameters == null)
            {
                return;
            }

            string parameterValue;
            string parameterName;
            string maskedParameterValue;

            string matchedValue;

            foreach (var postParameter in postParameters)
            {
                parameterValue = postParameter?.Value;

                if (!string.IsNullOrWhiteSpace(parameterValue))
                {
                    if (parameterValue.IndexOf("=", StringComparison.Ordinal) < 0)
                    {
                        var message = "The Post Parameter '" + parameterValue + "' does not contain '=' and is not a valid name value pair";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        parameterName = parameterValue.SplitOnFirstMatch("=", out matchedValue);
                        parameterName = parameterName.Trim();
                        parameterValue = matchedValue.Trim();

                        maskedParameterValue = postParameter.MaskedValue;

                        if (parameterName.StartsWith("*"))
                        {
                            parameterName = parameterName.Trim();

                            if (maskedParameterValue == postParameter.Value)
                            {
                                maskedParameterValue = parameterName + "=" + "**********";
                            }
                        }

                        request.AddParameter(parameterName, parameterValue);
                        SendLogMessage(new Message(MessageStatusType.Information, "Post Parameter: " + maskedParameterValue, true));
                    }
                }
            }
        }

        /// <summary>
        /// Each non-blank line has the form path|name|contentType. It is split on '|' by
        /// SplitWithQuotes, with '"' passed as the quote character. Only the path is required, and
        /// it is anchored to the build workspace. A blank or missing name falls back to the shared
        /// fileParameterNameMaskedString value, then to the file name without extension. A blank
        /// content type falls back to the shared one, then to null.
        /// </summary>
        private void AddRequestFiles(RestRequest request, List<MaskedString> requestFiles, MaskedString fileParameterNameMaskedString, MaskedString fileContentTypeMaskedString)
        {
            if (requestFiles == null || requestFiles.Count < 1)
            {
                return;
            }

            // Fetched once before the loop and used to anchor every path in the list.
            var buildWorkspacePath = _context.GetBuildWorkspacePath();

            foreach (var fileLine in requestFiles)
            {
                var requestFileBlob = fileLine?.Value ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(requestFileBlob))
                {
                    // requestFileBlob being split by a pipe character
                    var fileValues = requestFileBlob.SplitWithQuotes('|', '"', StringSplitOptions.None, true).ToArray();

                    string filePathUnAnchored = null;

                    if (fileValues.Length > 0)
                    {
                        filePathUnAnchored = fileValues[0];
                    }

                    string filePath = null;
                    if (!string.IsNullOrWhiteSpace(filePathUnAnchored))
                    {
                        // Anchor the filePathUnAnchored to the build workspace directory.
                        filePath = PathUtilities.AnchorPathToWorkspace(filePathUnAnchored, buildWorkspacePath);
                    }
                    
                    // A blank first part, or one that AnchorPathToWorkspace turns into a blank
                    // path, skips the line with a warning instead of failing the request.
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        var message = "The line '" + requestFileBlob + "' of the Files property does not start with a valid path ";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        var fileParameterName = fileParameterNameMaskedString.Value;
                        if (fileValues.Length > 1)
                        {
                            var fileParameterNameOverride = fileValues[1];
                            if (!string.IsNullOrWhiteSpace(fileParameterNameOverride))
                            {
                                fileParameterName = fileParameterNameOverride.Trim();
                            }
                        }

                        if (string.IsNullOrWhiteSpace(fileParameterName))
                        {
                            // For a line "out/report.zip" with no name on the line or in the
                            // shared setting, the upload field is named "report".
                            fileParameterName = Path.GetFileNameWithoutExtension(filePath);
                        }

                        var fileContentType = fileContentTypeMaskedString.Value;
                        if (fileValues.Length > 2)
                        {
                            var fileContentTypeOverride = fileValues[2];
                            if (!string.IsNullOrWhiteSpace(fileContentTypeOverride))
                            {
                                fileContentType = fileContentTypeOverride.Trim();
                            }
                        }

                        if (string.IsNullOrWhiteSpace(fileContentType))
                        {
                            // Null rather than empty is passed to AddFile when no content type is
                            // given, leaving the choice of type to RestSharp.
                            fileContentType = null;
                        }

                        request.AddFile(fileParameterName, filePath, fileContentType);

                        // The log line is rebuilt from the masked form of the same line, split the
                        // same way, so masked parts stay hidden while unmasked parts show their
                        // real values.
                        var maskedFileValues = (fileLine?.MaskedValue ?? string.Empty).SplitWithQuotes('|', '"', StringSplitOptions.None, true).ToArray();
                        string maskedFilePathUnAnchored = fileParameterNameMaskedString.MaskedValue;

                        if (maskedFileValues.Length > 0)
                        {
                            maskedFilePathUnAnchored = maskedFileValues[0];
                        }

                        // When the masked path equals the unanchored path, meaning nothing in it
                        // was masked, the anchored full path is logged instead.
                        if (string.IsNullOrEmpty(maskedFilePathUnAnchored) || maskedFilePathUnAnchored == filePathUnAnchored)
                        {
                            maskedFilePathUnAnchored = filePath;
                        }

                        string maskedFileParameterName = null;
                        if (maskedFileValues.Length > 1)
                        {
                            var maskedFileParameterNameOverride = maskedFileValues[1]?.Trim();
                            if (!string.IsNullOrWhiteSpace(maskedFileParameterNameOverride))
                            {
                                maskedFileParameterName = maskedFileParameterNameOverride;
                            }
                        }
                        // Without a masked name on the line, the logged name is the one actually
                        // used, including the file-name fallback.
                        if (string.IsNullOrWhiteSpace(maskedFileParameterName))
                        {
                            maskedFileParameterName = fileParameterName;
                        }

                        // The logged content type comes only from the line itself; when the line
                        // has none, that part of the log prints empty even if a shared content
                        // type was applied.
                        string maskedFileContentType = null;
                        if (maskedFileValues.Length > 2)
                        {
                            maskedFileContentType = maskedFileValues[2]?.Trim();
                        }

                        SendLogMessage(new Message(MessageStatusType.Information, string.Format("File: {0}|{1}|{2}", maskedFilePathUnAnchored, maskedFileParameterName, maskedFileContentType), true));
                    }
                }
            }
        }

        /// <summary>
        /// Adds each "name=value" entry as a request cookie with both parts trimmed; logging
        /// follows the same '*' masking rule as AddRequestHeaders.
        /// </summary>
        private void AddRequestCookies(RestRequest request, List<MaskedString> requestCookies)
        {
            if (requestCookies == null)
            {
                return;
            }

            string cookieValue;
            string cookieName;
            string maskedCookieValue;

            string matchedValue;

            foreach (var requestCookie in requestCookies)
            {
                cookieValue = requestCookie?.Value;

                if (!string.IsNullOrWhiteSpace(cookieValue))
                {
                    if (cookieValue.IndexOf("=", StringComparison.Ordinal) < 0)
                    {
                        var message = "The Request Cookie '" + cookieValue + "' does not contain '=' and is not a valid name value pair";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        cookieName = cookieValue.SplitOnFirstMatch("=", out matchedValue);
                        cookieName = cookieName.Trim();
                        cookieValue = matchedValue.Trim();

                        maskedCookieValue = requestCookie.MaskedValue;

                        if (cookieName.StartsWith("*"))
                        {
                            cookieName = cookieName.Trim();

                            if (maskedCookieValue == requestCookie.Value)
                            {
                                maskedCookieValue = cookieName + "=" + "**********";
                            }
                        }

                        request.AddCookie(cookieName, cookieValue);
                        SendLogMessage(new Message(MessageStatusType.Information, "Cookie: " + maskedCookieValue, true));
                    }
                }
            }
        }

        /// <summary>
        /// Adds each "name=value" entry as a URL query parameter with both parts trimmed; logging
        /// follows the same '*' masking rule as AddRequestHeaders.
        /// </summary>
        private void AddQueryStringParameters(RestRequest request, List<MaskedString> requestQueryStrings)
        {
            if (requestQueryStrings == null)
            {
                return;
            }

            string requestQueryStringValue;
            string requestQueryStringName;
            string maskedRequestQueryStringValue;

            string matchedValue;

            foreach (var requestQueryString in requestQueryStrings)
            {
                requestQueryStringValue = requestQueryString?.Value;
                if (!string.IsNullOrWhiteSpace(requestQueryStringValue))
                {
                    if (requestQueryStringValue.IndexOf("=", StringComparison.Ordinal) < 0)
                    {
                        var message = "The Request Querystring '" + requestQueryStringValue + "' does not contain '=' and is not a valid name value pair";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        requestQueryStringName = requestQueryStringValue.SplitOnFirstMatch("=", out matchedValue);
                        requestQueryStringName = requestQueryStringName.Trim();
                        requestQueryStringValue = matchedValue.Trim();

                        maskedRequestQueryStringValue = requestQueryString.MaskedValue;

                        if (requestQueryStringName.StartsWith("*"))
                        {
                            requestQueryStringName = requestQueryStringName.Trim();

                            if (maskedRequestQueryStringValue == requestQueryString.Value)
                            {
                                maskedRequestQueryStringValue = requestQueryStringName + "=" + "**********";
                            }
                        }

                        request.AddQueryParameter(requestQueryStringName, requestQueryStringValue);
                        SendLogMessage(new Message(MessageStatusType.Information, "Querystring: " + maskedRequestQueryStringValue, true));
                    }
                }
            }
        }

        /// <summary>
        /// Parse the body of the HTTP response, and attempt to set variables based on JsonPath values.
        /// </summary>
        /// <param name="responseContent">The body of the response.</param>
        /// <param name="responseVariablePaths">A dictionary containing variable Ids and JsonPaths</param>
        private bool ParseJsonResponse(string responseContent, IDictionary<string, string> responseVariablePaths, bool warnOnMissingParameterValues)
        {
            // Returns false when the body is not wrapped in {} or [], or when parsing fails; a
            // parse failure goes only to the debug log. Otherwise every non-blank path is tried,
            // even after an earlier failure. The result is true only if no path failed in a way
            // that counts as an error.
            bool success;

            // Shape check before parsing: "{...}" and "[...]" pass, while a bare number or quoted
            // string returns false without logging.
            if (!responseContent.StartsWith("{") || !responseContent.EndsWith("}"))
            {
                if (!responseContent.StartsWith("[") || !responseContent.EndsWith("]"))
                {
                    return false;
                }
            }

            JToken root;

            try
            {
                root = JToken.Parse(responseContent);
            }
            catch (Exception ex)
            {
                Log.Write.Debug("HTTP Request", "An error occurred while parsing response as Json: " + ex.Message);
                return false;
            }

            success = true;

            foreach (var responseVariablePath in responseVariablePaths)
            {
                var message = string.Empty;

                // variable id
                var responseVariableId = responseVariablePath.Key;

                // json path
                var responseJsonPath = responseVariablePath.Value;

                if (!string.IsNullOrWhiteSpace(responseJsonPath))
                {
                    JToken node;
                    try
                    {
                        // SelectToken returns null when nothing matches. It throws for a malformed
                        // path and, in Json.NET, when the path matches more than one token.
                        node = root.SelectToken(responseJsonPath);

                        if (node == null)
                        {
                            message = "No node was found matching for JsonPath '" + responseJsonPath + "' for variable '" + responseVariableId + "'.";
                            // Once success is false, &= can never set it back to true. With
                            // warnOnMissingParameterValues true and no earlier failure, a missing
                            // node is a warning and success stays true. With it false, success
                            // becomes false and the message is an error. A missing node after an
                            // earlier failure is logged as an error either way.
                            success &= warnOnMissingParameterValues;
                            SendLogMessage(new Message(success ? MessageStatusType.Warning : MessageStatusType.Error, message, true));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        message = "Error selecting value for variable '" + responseVariableId + "' using JsonPath '" + responseJsonPath + "'. Message: " + ex.Message;
                        success = false;
                        SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        continue;
                    }

                    var value = string.Empty;
                    try
                    {
                        // Scalar tokens are converted to text, so 5 becomes "5" and true becomes
                        // "True". An object or array token throws and is reported as an error.
                        value = node.Value<string>();
                    }
                    catch (Exception ex)
                    {
                        message = "Error selecting value for variable '" + responseVariableId + "' using JsonPath '" + responseJsonPath + "'. Message: " + ex.Message;
                        success = false;
                        SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        continue;
                    }

                    var isSecure = false;

                    // The context reports whether the variable was set and, through isSecure,
                    // whether its value must be hidden in the log. A refusal follows the same
                    // warn-or-fail rule as a missing node.
                    if (!_context.SetBuildVariableValue(responseVariableId, value, out isSecure))
                    {
                        message = "Variable '" + responseVariableId + "' was NOT set to value returned from JsonPath '" + responseJsonPath + "'"; ;
                        success &= warnOnMissingParameterValues;
                        SendLogMessage(new Message(success ? MessageStatusType.Warning : MessageStatusType.Error, message, true));
                    }
                    else
                    {
                        message = "Variable '" + responseVariableId + "' was set to value '" + (isSecure ? "**********" : value) + "'"; ;
                        SendLogMessage(new Message(MessageStatusType.Information, message, true));
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Parse the body of the HTTP response, and attempt to set variables based on XPath values.
        /// </summary>
        /// <param name="responseContent">The body of the response.</param>
        /// <param name="responseVariablePaths">A dictionary containing variable Ids and XPaths</param>
        private bool ParseXmlResponse(string responseContent, IDictionary<string, string> responseVariablePaths, List<MaskedString> xmlNamespaces, bool warnOnMissingParameterValues)
        {
            // Mirrors ParseJsonResponse with two differences: shape and parse failures are written
            // to the build log as errors, and each XPath may match several nodes whose texts are
            // joined.
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return false;
            }

            responseContent = responseContent.Trim();

            // Only the first and last characters are checked here; well-formedness is left to
            // XDocument.Parse.
            if (!responseContent.StartsWith("<") || !responseContent.EndsWith(">"))
            {
                var message = "Response content is not valid XML";
                SendLogMessage(new Message(MessageStatusType.Error, message, true));

                return false;
            }

            XDocument doc;
            XmlNamespaceManager manager;

            try
            {
                // Namespace registration runs inside the same try, so a failure to add a
                // configured namespace is reported as a parse error and no variables are set.
                doc = XDocument.Parse(responseContent);
                manager = GetNamespaceManager(doc, xmlNamespaces);
            }
            catch (Exception ex)
            {
                var message = "An error occurred while parsing response as XML: " + ex.Message;
                SendLogMessage(new Message(MessageStatusType.Error, message, true));
                return false;
            }

            var success = true;

            foreach (var responseVariablePath in responseVariablePaths)
            {
                var message = string.Empty;

                // variable id
                var responseVariableId = responseVariablePath.Key;

                // xpath
                var responseXPath = responseVariablePath.Value;

                if (!string.IsNullOrWhiteSpace(responseXPath))
                {
                    string value = null;

                    try
                    {
                        // Evaluated against the root element, so relative paths start there. A
                        // node-set result comes back as a sequence; a number or boolean result is
                        // not a sequence, leaves value null and is reported as no node found.
                        var values = System.Xml.XPath.Extensions.XPathEvaluate(doc.Root, responseXPath, manager) as IEnumerable;

                        if (values != null)
                        {
                            foreach (XObject node in values)
                            {
                                var element = node as XElement;
                                if (element != null)
                                {
                                    // value starts as null and each matched node's text is
                                    // appended. So <a>1</a><a>2</a> matched together gives "12",
                                    // and a single empty element gives "" rather than null.
                                    value += element.Value;
                                    continue;
                                }

                                var attribute = node as XAttribute;
                                if (attribute != null)
                                {
                                    value += attribute.Value;
                                    continue;
                                }

                                var cdata = node as XCData;
                                if (cdata != null)
                                {
                                    value += cdata.Value;
                                    continue;
                                }

                                var comment = node as XComment;
                                if (comment != null)
                                {
                                    value += comment.Value;
                                    continue;
                                }

                                var text = node as XText;
                                if (text != null)
                                {
                                    value += text.Value;
                                    continue;
                                }

                                var instruct = node as XProcessingInstruction;
                                if (instruct != null)
                                {
                                    value += instruct.Data;
                                    continue;
                                }
                            }
                        }

                        // Null means no node of a handled kind matched, which differs from a match
                        // with empty text.
                        if (value == null)
                        {
                            message = "No node was found matching for XPath '" + responseXPath + "' for variable '" + responseVariableId + "'.";
                            success &= warnOnMissingParameterValues;
                            SendLogMessage(new Message(success ? MessageStatusType.Warning : MessageStatusType.Error, message, true));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        message = "Error selecting value for variable '" + responseVariableId + "' using XPath '" + responseXPath + "'. Message: " + ex.Message;
                        SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        success = false;
                        continue;
                    }

                    var isSecure = false;

                    if (!_context.SetBuildVariableValue(responseVariableId, value, out isSecure))
                    {
                        message = "Variable '" + responseVariableId + "' was NOT set to value returned from XPath '" + responseXPath + "'"; ;
                        success &= warnOnMissingParameterValues;
                        SendLogMessage(new Message(success ? MessageStatusType.Warning : MessageStatusType.Error, message, true));
                    }
                    else
                    {
                        // Whether the stored value is shown or replaced by asterisks is decided by
                        // the isSecure flag returned from the context.
                        var maskedValue = isSecure ? "**********" : value;
                        message = "Variable '" + responseVariableId + "' was set to value '" + maskedValue + "'";
                        SendLogMessage(new Message(MessageStatusType.Information, message, true));
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Builds the namespace table used by XPath evaluation from "prefix=namespace" entries, so
        /// an entry named ns lets an XPath use ns:item. Entries without '=' are skipped with a
        /// warning. A null list yields a manager holding only the prefixes XmlNamespaceManager
        /// predefines.
        /// </summary>
        private XmlNamespaceManager GetNamespaceManager(XDocument doc, List<MaskedString> xmlNamespaces)
        {
            var manager = new XmlNamespaceManager(doc.CreateReader().NameTable);

            if (xmlNamespaces == null)
            {
                return manager;
            }

            string namespaceValue;
            string namespaceName;
            string maskedNamespaceValue;

            string matchedValue;

            foreach (var xmlNamespace in xmlNamespaces)
            {
                namespaceValue = xmlNamespace?.Value;

                if (!string.IsNullOrWhiteSpace(namespaceValue))
                {
                    if (namespaceValue.IndexOf("=", StringComparison.Ordinal) < 0)
                    {
                        var message = "The XML namespace '" + namespaceValue + "' does not contain '=' and is not a valid name value pair";
                        SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                    }
                    else
                    {
                        namespaceName = namespaceValue.SplitOnFirstMatch("=", out matchedValue);
                        namespaceName = namespaceName.Trim();
                        namespaceValue = matchedValue.Trim();

                        maskedNamespaceValue = xmlNamespace.MaskedValue;

                        if (namespaceName.StartsWith("*"))
                        {
                            namespaceName = namespaceName.Trim();

                            if (maskedNamespaceValue == xmlNamespace.Value)
                            {
                                maskedNamespaceValue = namespaceName + "=" + "**********";
                            }
                        }

                        manager.AddNamespace(namespaceName, namespaceValue);
                        SendLogMessage(new Message(MessageStatusType.Information, "Namespace: " + maskedNamespaceValue, true));
                    }
                }
            }

            return manager;
        }

        /// <summary>
        /// Public entry point for reading variables from a body returned by MakeRequest. A blank
        /// body returns false before the format is checked, even for DataFormat.None. Otherwise
        /// None returns true without touching variables. An undefined format throws
        /// ArgumentOutOfRangeException to the caller, since nothing here catches it.
        /// </summary>
        public bool ParseResponse(string responseContent, DataFormat dataFormat, IDictionary<string, string> responseVariablePaths, List<MaskedString> xmlNamespaces, bool warnOnlyOnMissingParameterValues)
        {
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return false;
            }

            // Trimmed once here, so the JSON shape check sees the body without surrounding
            // whitespace; the XML branch trims again.
            responseContent = responseContent.Trim();

            bool success;

            switch (dataFormat)
            {
                case DataFormat.None:
                    success = true;
                    break;
                case DataFormat.Json:
                    success = ParseJsonResponse(responseContent, responseVariablePaths, warnOnlyOnMissingParameterValues);
                    break;
                case DataFormat.Xml:
                    success = ParseXmlResponse(responseContent, responseVariablePaths, xmlNamespaces, warnOnlyOnMissingParameterValues);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataFormat), dataFormat, null);
            }

            return success;
        }
    }
}
