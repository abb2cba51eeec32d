/*
 * Runs an HTTP request as a build event handler and can copy parts of the response into build
 * variables. The plug-in attributes define the editable settings. Validate checks the server URL
 * and resource. Execute expands each setting against the build's variables, builds an
 * authenticator in GetAuthenticator, and hands the values to HttpRequestManager, which sets up the
 * client, sends the request and maps response nodes onto variables. Request and mapping failures
 * go through FailBuildResult, so FailBuildOnError decides their outcome, while exceptions always
 * end in Failure. Password and AccessToken are kept encrypted: SetProtectedPropertyValue encrypts
 * them on the way in, and GetAuthenticator decrypts them just before expansion.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using API.EventHandlers;
    using API.EventHandlers.Context;
    using Continua.API.PlugIns;
    using Enums;
    using Continua.Modules.Builds.Enums;
    using HttpRequest;
    using RestSharp;
    using RestSharp.Authenticators;
    using Shared.Exceptions;
    using Shared.Extensions;
    using Shared.Logging;
    using Shared.Utils;
    using Stepping.Common;
    using Stepping.Variables;

    /// <summary>
    /// Registers the handler under the Miscellaneous category. The PlugInGroupOrder values rank the
    /// property groups from 1 to 8, and the properties below name these groups through Group or
    /// their third positional argument.
    /// </summary>
    [Serializable]
    [PlugIn(
        "Miscellaneous",
        "HTTP Request",
        HelpUrlKey = "HttpRequestBuildEventHandlerPlugInHelp",
        HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInCategoryDescription("Body", "Ensure that the body is well formed JSON or XML depending on the selected Data Format.")]
    [PlugInCategoryDescription("Parameters", "Add any parameters that you need to send with the HTTP request and name-value pairs e.g. Accept=application/json.")]
    [PlugInCategoryDescription("Response", "Use this to map nodes in the response to existing text variables. Use JSONPath syntax to select a single node.")]
    [PlugInGroupOrder("HTTP Request", 1)]
    [PlugInGroupOrder("Authentication", 2)]
    [PlugInGroupOrder("Body", 3)]
    [PlugInGroupOrder("Files", 4)]
    [PlugInGroupOrder("Parameters", 5)]
    [PlugInGroupOrder("Response", 6)]
    [PlugInGroupOrder("When To Run", 7)]
    [PlugInGroupOrder("Options", 8)]
    public class HttpRequestBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Matches a CRLF pair or a lone CR, so replacing each match with "\n" leaves only LF line
        /// endings; for example "a\r\nb\rc" becomes "a\nb\nc". It is static and compiled because
        /// every Execute call reuses it.
        /// </summary>
        private static readonly Regex _carriageReturnReplaceRegex = new Regex(@"\r\n?", RegexOptions.Compiled);

        /// <summary>
        /// New instances match any build status and start with Enabled set to false.
        /// </summary>
        public HttpRequestBuildEventHandlerPlugIn()
        {
            BuildStatus = BuildEventStatusType.Any;
            Enabled = false;
        }

        /// <summary>
        /// Builds the one-line summary, such as "Sends a POST request to" followed by the joined
        /// URL. Null ServerUrl or Resource values are replaced by empty strings so the path-joining
        /// helpers never receive null.
        /// </summary>
        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            string displayUrl = ServerUrl ?? string.Empty;
            string displayResource = Resource ?? string.Empty;
            displayUrl = displayUrl.AddTrailingPathDelimiter("/") + displayResource.RemoveLeadingPathDelimiter();
            string description = string.Format("Sends a {0} request to {1}", Method, displayUrl);
            // ResponseVariables holds a JSON list of name/selector pairs. Only the names appear in
            // the summary, each listed once, so mapping the same variable twice still names it
            // once.
            if (!string.IsNullOrEmpty(ResponseVariables))
            {
                // If deserialisation yields null, the summary stays as the request sentence alone.
                List<KeyValuePair<string, string>> mapping = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(ResponseVariables);
                if (mapping != null)
                {
                    IEnumerable<string> variableNames = mapping.Select(v => v.Key).Distinct();
                    var variableNamesString = variableNames.ToCommaDelimitedEnglishSentance(false);
                    // The plural "s" is added only when more than one distinct name remains; keys
                    // A, B, A give two names and so "variables".
                    description += $" and sets variable{(variableNames.Count() > 1 ? "s" : string.Empty)} {variableNamesString} from response.";
                }
            }

            return description;
        }

        /// <summary>
        /// With no stage selected the suffix is "for all stages". With a stage, a stage event shows
        /// the looked-up name, falling back to "for all stages" when the name is blank, and a
        /// non-stage event gets an empty suffix, so the text ends with a trailing space.
        /// </summary>
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            string stageName = "for all stages";
            if (StageDefinitionId != Guid.Empty)
            {
                string sn = context.GetStageName(StageDefinitionId);
                stageName = this.BuildEvent.IsStageEvent ? (!string.IsNullOrWhiteSpace(sn) ? "for stage '" + sn + "'" : "for all stages") : string.Empty;
            }

            return "Handles event '" + this.BuildEvent.DisplayName + "' " + stageName;
        }

        /// <summary>
        /// Events without a status always read "Any build status". Otherwise Any and Failure have
        /// their own text, and every other status value is described as success.
        /// </summary>
        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            if (!BuildEvent.HasStatus)
            {
                return "Any build status";
            }

            switch (BuildStatus)
            {
                case BuildEventStatusType.Any:
                    return "Any build status";
                case BuildEventStatusType.Failure:
                    return "Runs when build status indicates failure";
                default:
                    return "Runs when build status indicates success";
            }
        }

        /// <summary>
        /// May be a literal absolute URL or an expression expanded per build; Validate and Execute
        /// both check it before use.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("HTTP", "Server URL", Type = PlugInPropertyType.Text, Order = 1, Expandable = true, Validation = PluginValidationType.Url)]
        public string ServerUrl { get; set; }

        /// <summary>
        /// Appended to the server URL when the request is made, and limited to 256 characters.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("HTTP", "Resource", Type = PlugInPropertyType.Text, Order = 2, IsRequired = true, Expandable = true, MaxLength = 256)]
        public virtual string Resource { get; set; }

        /// <summary>
        /// Execute converts this value to RestSharp's Method by its name, so each member's name
        /// must also exist in that enum.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("HTTP", "Method", Type = PlugInPropertyType.DropdownList, Order = 3, IsRequired = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual SupportedHttpMethods Method { get; set; }

        /// <summary>
        /// Selects JSON or XML handling for body escaping and response parsing, and controls
        /// whether the JSON escaping and XML namespace settings are shown.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("HTTP", "Data Format", Type = PlugInPropertyType.DropdownList, Order = 4, IsRequired = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual DataFormat DataFormat { get; set; }

        /// <summary>
        /// GetAuthenticator branches on this value; None produces no authenticator.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Authentication", "Authentication Type", Default = "None", Order = 5, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public HttpAuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// Shown only for NTLM. When true, the username and password are hidden and
        /// GetAuthenticator uses the default NTLM credentials.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Authentication", "Use default credentials", Order = 6, Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.IsContained, "NTLM")]
        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// MapParameterType translates this choice into the RestSharp location of the token or
        /// credentials; it applies only to the two parameter-based authentication types.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Authentication", "Authentication Parameters Type", Default = "Header", Group = "Authentication", Order = 10, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.IsContained, "AccessTokenAsParameter,CredentialsAsParameters")]
        public AuthenticationParameterTypes AuthenticationParametersType { get; set; }

        /// <summary>
        /// Name of the parameter that carries the username in Credentials As Parameters mode; it
        /// must be non-blank after expansion.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Authentication", "Username Key Name", Type = PlugInPropertyType.Text, PlaceHolderText = "username", Order = 12, Group = "Authentication", Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Equal, "CredentialsAsParameters")]
        public string UserNameKey { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Authentication", "Username", Group = "Authentication", Order = 13, IsUserNameField = true, Type = PlugInPropertyType.Text, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.IsContained, "Basic,NTLM,CredentialsAsParameters")]
        [VisibilityRule("UseDefaultCredentials", PlugInRuleOperator.NotEqual, "true")]
        public string UserName { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Authentication", "Password Key Name", PlaceHolderText = "password", Order = 14, Group = "Authentication", Type = PlugInPropertyType.Text, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Equal, "CredentialsAsParameters")]
        public string PasswordKey { get; set; }

        /// <summary>
        /// Stored encrypted and decrypted in GetAuthenticator before expansion. It may be empty: it
        /// is only trimmed when non-empty and is not required for any mode.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Authentication", "Password", Group = "Authentication", Order = 15, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.IsContained, "Basic,NTLM,CredentialsAsParameters")]
        [VisibilityRule("UseDefaultCredentials", PlugInRuleOperator.NotEqual, "true")]
        public string Password { get; set; }

        [DataMember(Order = 16)]
        [PlugInProperty("Authentication", " Access Token Key Name", Group = "Authentication", PlaceHolderText = "access_token", Order = 16, Type = PlugInPropertyType.Text, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Equal, "AccessTokenAsParameter")]
        public string AccessTokenKey { get; set; }

        /// <summary>
        /// Stored encrypted like Password; after decryption and expansion it must be non-blank for
        /// Access Token As Parameter authentication.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Authentication", " Access Token", Group = "Authentication", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Order = 17, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Equal, "AccessTokenAsParameter")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Each array entry is one line; Execute joins them with "\n" before expanding the whole
        /// body in a single call. Hidden for DELETE requests.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Request", "Request Body", Group = "Body", Type = PlugInPropertyType.TextArea, Order = 20, IsRequired = false, Expandable = true, Size = 20, FullWidth = true, MaxLength = 10 * 1024)]
        [VisibilityRule("Method", PlugInRuleOperator.NotEqual, "DELETE")]
        public virtual string[] RequestBody { get; set; }

        /// <summary>
        /// When on and the format is JSON, Execute passes the body expansion a function that
        /// normalises line endings and JSON-escapes a string, so a variable holding quotes or
        /// newlines does not break the body's syntax.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Request", "Escape expanded value of any expressions in JSON request body", Group = "Body", Type = PlugInPropertyType.Boolean, Default = "True", Order = 21)]
        [VisibilityRule("DataFormat", PlugInRuleOperator.Equal, "Json")]
        public virtual bool EscapeBodyExpressions { get; set; }

        /// <summary>
        /// Each line is expanded on its own and passed whole to MakeRequest, together with the
        /// default parameter name and content type below.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty("Request", "File(s) To Upload", Description = "Enter one file per line in the format <b>FilePath</b>[<b>|ParameterName|ContentType</b>]. As indicated by the square brackets, <i>ParameterName</i> and <i>ContentType</i> are optional. These values can be used to override the Parameter Name and Content Type fields on a per file basis.", Group = "Files", PlaceHolderText = "$Workspace\\Output\\MyInstaller.exe|Installer\n$Workspace\\Output\\FastRunner.exe\n$Workspace\\Reports\\TestsReport.xml|ReportFile|text/xml\n", Type = PlugInPropertyType.TextArea, Order = 25, IsRequired = false, Expandable = true, Size = 6, FullWidth = true, MaxLength = 10 * 1024)]
        [VisibilityRule("Method", PlugInRuleOperator.IsContained, "POST,PUT")]
        public virtual string[] RequestFiles { get; set; }

        /// <summary>
        /// Expanded once per run and passed to MakeRequest as the default name for file parts.
        /// </summary>
        [DataMember(Order = 26)]
        [PlugInProperty("Request", "Parameter Name", Description = "Default parameter name to upload files to. This can be overridden per file in the File(s) To Upload list. If left blank, then the file name without extension will be used.", Group = "Files", Order = 26, Type = PlugInPropertyType.Text, IsRequired = false, Expandable = true)]
        [VisibilityRule("Method", PlugInRuleOperator.IsContained, "POST,PUT")]
        public string FileParameterName { get; set; }

        /// <summary>
        /// Expanded once per run and passed to MakeRequest as the default content type for file
        /// parts.
        /// </summary>
        [DataMember(Order = 27)]
        [PlugInProperty("Request", "Content Type", Description = "Default content type to upload each file as. This can be overridden per file in the File(s) To Upload list. If left blank, then <i>application/octet-stream</i> will be used.", Group = "Files", PlaceHolderText = "text/xml", Order = 27, Type = PlugInPropertyType.Text, IsRequired = false, Expandable = true)]
        [VisibilityRule("Method", PlugInRuleOperator.IsContained, "POST,PUT")]
        public string FileContentType { get; set; }

        /// <summary>
        /// Passed straight to MakeRequest to request a multipart/form-data body even when no files
        /// are listed.
        /// </summary>
        [DataMember(Order = 28)]
        [PlugInProperty("Request", "Always send a multipart/form-data request", Description = "Note that a multipart/form-data request will automatically be sent if any Files are specified.", Type = PlugInPropertyType.Boolean, Default = "False", Order = 28)]
        [VisibilityRule("Method", PlugInRuleOperator.Equal, "POST,PUT")]
        public virtual bool AlwaysMultipartFormData { get; set; }

        /// <summary>
        /// Each line is expanded separately and passed to MakeRequest as a query string entry.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Request", "Querystring Parameters", Group = "Parameters", Order = 30, Size = 3, Type = PlugInPropertyType.TextArea, Expandable = true, FullWidth = true, MaxLength = 10 * 1024)]
        public virtual string[] RequestQueryStringParameters { get; set; }

        /// <summary>
        /// Each line is expanded separately and passed to MakeRequest as a post parameter.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty("Request", "POST Parameters", Group = "Parameters", Size = 3, Order = 31, Type = PlugInPropertyType.TextArea, Expandable = true, FullWidth = true, MaxLength = 10 * 1024)]
        [VisibilityRule("Method", PlugInRuleOperator.IsContained, "POST,PUT")]
        public virtual string[] RequestPostParameters { get; set; }

        /// <summary>
        /// Each line is expanded separately and passed to MakeRequest as a cookie.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty("Request", "Cookies", Group = "Parameters", Size = 3, Order = 32, Type = PlugInPropertyType.TextArea, Expandable = true, FullWidth = true, MaxLength = 10 * 1024)]
        public virtual string[] RequestCookies { get; set; }

        /// <summary>
        /// Each line is expanded separately and passed to MakeRequest as a header, for example
        /// accept=application/json.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Request", "Headers", Group = "Parameters", Type = PlugInPropertyType.TextArea, Order = 31, Expandable = true, Size = 3, Description = "Add any parameters which you need to send with your request. e.g. accept=application/json", FullWidth = true, MaxLength = 10 * 1024)]
        public virtual string[] RequestHeaders { get; set; }

        /// <summary>
        /// Serialised list of variable-name/selector pairs. An empty string or "[]" means no
        /// mapping, and Execute then returns Success straight after the request.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Response", "Response Variables", Group = "Response", Type = PlugInPropertyType.NameValuePairList, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "Select a variable", PlaceHolderText = "Enter JSONPath or XPath", Order = 40, Size = 5, IsRequired = false)]
        public virtual string ResponseVariables { get; set; }

        /// <summary>
        /// Each line is expanded and passed to ParseResponse so that XPath selectors can use the
        /// declared prefixes.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Response", "XML Namespaces", Group = "Response", Size = 3, Order = 41, Type = PlugInPropertyType.TextArea, Expandable = true, FullWidth = true, Description = "Add any namespaces in the response XML which you are using in you XPath selectors. e.g. x=http://schemas.mycompany.org/default/", MaxLength = 10 * 1024)]
        [VisibilityRule("DataFormat", PlugInRuleOperator.Equal, "Xml")]
        public virtual string[] XmlNamespaces { get; set; }

        /// <summary>
        /// The set of HTTP statuses that MakeRequest treats as success.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty("Response", "Successful Response Statuses", Group = "Response", Default = "OK", Order = 42, Type = PlugInPropertyType.DropdownList, IsRequired = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public virtual SuccessHttpStatusCode[] SuccessfulResponseStatus { get; set; }

        [DataMember(Order = 43)]
        [PlugInProperty("Request", "Log raw response content on success", Group = "Response", Type = PlugInPropertyType.Boolean, Default = "False", Order = 43)]
        public virtual bool LogRawResponse { get; set; }

        /// <summary>
        /// The build event that triggers the handler; its HasStatus flag decides whether
        /// BuildStatus is shown and described.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("When To Run", "Build Event", "When To Run", Type = PlugInPropertyType.DropdownList, Order = 50, Default = "11", ValueOptionsGetterType = typeof(Continua.Modules.Builds.API.EventHandlers.GetterTypes.BuildEventsPropertyValueOptionsGetterType))]
        public override BuildEventType BuildEvent { get; set; }

        /// <summary>
        /// Visible only when the selected event has a status, which matches the check at the start
        /// of GetBuildStatusDescription.
        /// </summary>
        [DataMember(Order = 51)]
        [PlugInProperty("When To Run", "Build Status", "When To Run", Default = "Successful", Order = 51, Type = PlugInPropertyType.DropdownList, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.PropertyBool, "HasStatus", UseTag = true)]
        public override BuildEventStatusType BuildStatus { get; set; }

        /// <summary>
        /// Passed to SetupClient together with the server URL and authenticator.
        /// </summary>
        [DataMember(Order = 60)]
        [PlugInProperty("Behaviour", "Follow redirects", "Options", Order = 60, Type = PlugInPropertyType.Boolean, Default = "True")]
        public virtual bool FollowRedirects { get; set; }

        /// <summary>
        /// Passed to SetupClient as the date format used for the body.
        /// </summary>
        [DataMember(Order = 61)]
        [PlugInProperty("Behaviour", "Date Format", "Options", Order = 61, Type = PlugInPropertyType.Text)]
        public virtual string BodyDateFormat { get; set; }

        [DataMember(Order = 62)]
        [PlugInProperty("Behaviour", "Wait for result", "Options", Type = PlugInPropertyType.Boolean, Order = 62, Default = "True")]
        public override bool WaitForResult { get; set; }

        /// <summary>
        /// Passed to MakeRequest so that a missing resource on delete or update is logged as a
        /// warning rather than failing.
        /// </summary>
        [DataMember(Order = 63)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Ignore errors if existing resource is not found when deleting or updating. Log warning only", "Options", Order = 63, Type = PlugInPropertyType.Boolean)]
        public bool WarnOnlyForMissingResourceErrors { get; set; }

        /// <summary>
        /// Passed to ParseResponse so that selectors which match no node are logged as warnings
        /// rather than failing.
        /// </summary>
        [DataMember(Order = 64)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Ignore errors if response variable nodes are not found. Log warning only", "Options", Type = PlugInPropertyType.Boolean, Order = 64)]
        public bool WarnOnlyForMissingResponseVariables { get; set; }

        /// <summary>
        /// Read only by FailBuildResult; when false, request and mapping failures return Success.
        /// </summary>
        [DataMember(Order = 64)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Fail build on error", "Options", Type = PlugInPropertyType.Boolean, Order = 65, Default = "True")]
        public override bool FailBuildOnError { get; set; }

        /// <summary>
        /// Handed to the HttpRequestManager constructor to control its build log output.
        /// </summary>
        [DataMember(Order = 65)]
        [VisibilityRule("WaitForResult", PlugInRuleOperator.Equal, "true")]
        [PlugInProperty("Behaviour", "Log messages", "Options", Order = 66, Type = PlugInPropertyType.Boolean, Default = "True")]
        public override bool LogBuildMessages { get; set; }

        public virtual bool Enabled { get; set; }

        /// <summary>
        /// Design-time check. A value that is an expression is accepted unless its expression check
        /// reports an error message. A literal ServerUrl must parse, after trimming, as an absolute
        /// URI.
        /// </summary>
        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            if (string.IsNullOrWhiteSpace(this.ServerUrl))
            {
                throw new ValidationException("The Server URL is required.");
            }

            Uri url = null;
            string errorMsg = null;
            if (this.ServerUrl.IsExpression(out errorMsg))
            {
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    throw new ValidationException("The Server URL " + errorMsg);
                }
            }
            else if (!Uri.TryCreate(this.ServerUrl.Trim(), UriKind.Absolute, out url))
            {
                throw new ValidationException("The Server URL is invalid.");
            }

            string resource = this.Resource ?? string.Empty;
            if (resource.IsExpression(out errorMsg))
            {
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    throw new ValidationException("The Resource " + errorMsg);
                }
            }
            else if (url != null && !Uri.TryCreate(url, resource.Trim(), out Uri uri))
            {
                throw new ValidationException("The Resource is invalid.");
            }
        }

        /// <summary>
        /// Runs in this order: check the URL, build the authenticator, expand every setting, set up
        /// the client, map the method, send the request, then map response variables. A stop
        /// request seen between stages returns Aborted.
        /// </summary>
        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, API.EventHandlers.Arguments.IBuildEventArgs buildEventArgs)
        {
            try
            {
                // Repeats the Validate checks, except that the ServerUrl is not trimmed before
                // parsing here.
                if (string.IsNullOrWhiteSpace(this.ServerUrl))
                {
                    throw new ValidationException("The Server URL is required.");
                }

                var buildId = buildEventArgs.BuildId;
                IBuildEventBuildManager buildManager = context.BuildManager;

                // Built before the URL checks. The ValidationException it throws for missing
                // credentials reaches the catch block below and ends in Failure.
                IAuthenticator authenticator = this.GetAuthenticator(context, buildId, buildManager);

                Uri uri = null;
                string errorMsg = null;
                if (this.ServerUrl.IsExpression(out errorMsg))
                {
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        throw new ValidationException("The Server URL " + errorMsg);
                    }
                }
                else if (!Uri.TryCreate(this.ServerUrl, UriKind.Absolute, out uri))
                {
                    throw new ValidationException("The Server URL is invalid.");
                }

                // Each expansion returns a MaskedString holding both the real Value and a
                // MaskedValue; the log messages below print MaskedValue.
                MaskedString serverUrl = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, this.ServerUrl);
                MaskedString resource = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, this.Resource);

                List<MaskedString> responseNamespaces = new List<MaskedString>();
                // XmlNamespaces, headers, cookies, query parameters and post parameters are each
                // expanded one line at a time and kept in the same order.
                foreach (var namespaceUrl in this.XmlNamespaces)
                {
                    MaskedString expandedNamespaceUrl = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, namespaceUrl);
                    responseNamespaces.Add(expandedNamespaceUrl);
                }

                List<MaskedString> headers = new List<MaskedString>();
                foreach (var header in this.RequestHeaders)
                {
                    MaskedString expandedHeader = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, header);
                    headers.Add(expandedHeader);
                }

                List<MaskedString> cookies = new List<MaskedString>();
                foreach (var cookie in this.RequestCookies)
                {
                    MaskedString expandedCookie = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, cookie);
                    cookies.Add(expandedCookie);
                }

                List<MaskedString> requestParameters = new List<MaskedString>();
                foreach (var parameters in this.RequestQueryStringParameters)
                {
                    MaskedString expandedParameters = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, parameters);
                    requestParameters.Add(expandedParameters);
                }

                List<MaskedString> postParameters = new List<MaskedString>();
                foreach (var postParameter in this.RequestPostParameters)
                {
                    MaskedString expandedPostParameter = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, postParameter);
                    postParameters.Add(expandedPostParameter);
                }

                List<MaskedString> requestFiles = new List<MaskedString>();
                // A null RequestFiles leaves the file list empty.
                if (this.RequestFiles != null)
                {
                    foreach (var file in this.RequestFiles)
                    {
                        MaskedString expandedFile = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, file);
                        requestFiles.Add(expandedFile);
                    }
                }

                MaskedString expandedParameterName = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, this.FileParameterName);
                MaskedString expandedContentType = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, this.FileContentType);
                // The body is expanded as one string so that expressions are resolved across the
                // whole text rather than line by line.
                string unexpandedBody = string.Join("\n", this.RequestBody);
                Func<string, string> postExpandFunc = null;

                if (EscapeBodyExpressions && DataFormat == DataFormat.Json)
                {
                    // Line endings are normalised before escaping, so the escaped text contains LF
                    // only.
                    postExpandFunc = (s) =>
                    {
                        return JsonUtils.EscapeValue(_carriageReturnReplaceRegex.Replace(s, "\n"));
                    };
                }

                MaskedString body = buildManager.ExpandQueryExpressionForBuildWithMask(buildId, unexpandedBody, null, true, postExpandFunc);
                // Both the real and the masked body are normalised to LF after expansion, so a
                // body written with CRLF lines is sent with LF only.
                body.Value = _carriageReturnReplaceRegex.Replace(body.Value, "\n");
                body.MaskedValue = _carriageReturnReplaceRegex.Replace(body.MaskedValue, "\n");

                // A stop request at this point returns Aborted before any client is created.
                if (context.IsStopRequested)
                {
                    return Result.Aborted;
                }

                HttpRequestManager requestManager = new HttpRequestManager(context, this.LogBuildMessages);

                // If SetupClient rejects the expanded URL, the masked URL is logged and the
                // outcome comes from FailBuildResult.
                if (!requestManager.SetupClient(serverUrl, authenticator, this.FollowRedirects, this.BodyDateFormat))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Failure, $"The Server URL '{serverUrl.MaskedValue}' is invalid", true));
                    return this.FailBuildResult();
                }

                if (context.IsStopRequested)
                {
                    return Result.Aborted;
                }

                // The mapping is by member name and case-sensitive; a name that RestSharp's Method
                // lacks fails here with a logged message.
                if (!Enum.TryParse(this.Method.ToString(), out Method selectedMethod))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Failure, $"The select Request Method '{this.Method}' is invalid", true));
                    return this.FailBuildResult();
                }

                if (context.IsStopRequested)
                {
                    return Result.Aborted;
                }

                string responseContent;
                // MakeRequest returns the outcome and, through the out parameter, the response
                // text that is parsed below.
                Result requestResult = requestManager.MakeRequest(resource, selectedMethod, this.SuccessfulResponseStatus, this.DataFormat, body, headers, postParameters, requestParameters, cookies, requestFiles, expandedParameterName, expandedContentType, this.AlwaysMultipartFormData, this.WarnOnlyForMissingResourceErrors, this.LogRawResponse, context.CancellationToken, out responseContent);

                if (context.IsStopRequested)
                {
                    return Result.Aborted;
                }

                // Only Result.Error goes to FailBuildResult; every other result carries on to
                // response mapping.
                if (requestResult == Result.Error)
                {
                    return this.FailBuildResult();
                }

                if (string.IsNullOrEmpty(this.ResponseVariables))
                {
                    return Result.Success;
                }

                if (string.Equals(this.ResponseVariables, "[]"))
                {
                    return Result.Success;
                }

                // DistinctBy keeps the first pair for each variable name, so ToDictionary cannot
                // fail on duplicate keys; pairs A→$.x and A→$.y give A→$.x.
                var responseMapping = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(this.ResponseVariables).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
                // When ParseResponse reports that the response does not fit the data format, both
                // the expected format and the full response content are logged before
                // FailBuildResult decides the outcome.
                if (!requestManager.ParseResponse(responseContent, this.DataFormat, responseMapping, responseNamespaces, this.WarnOnlyForMissingResponseVariables))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Failure, $"Response did not match the requested format [{this.DataFormat}].", true));
                    context.SendLogMessage(new Message(MessageStatusType.Failure, $"The response content was:\n{responseContent}", true));
                    return this.FailBuildResult();
                }

                if (context.IsStopRequested)
                {
                    return Result.Aborted;
                }

                return Result.Success;
            }
            catch (Exception e)
            {
                Log.Write.Debug("HTTP Request", $"Error: {e.ToDetailedString()}");
                context.SendLogMessage(new Message(MessageStatusType.Failure, e.Message, true));
                return Result.Failure;
            }
        }

        /// <summary>
        /// Turns a handled failure into Failure when FailBuildOnError is set; otherwise the build
        /// carries on with Success, and the failure message has already been logged by the caller.
        /// </summary>
        private Result FailBuildResult()
        {
            if (this.FailBuildOnError)
            {
                return Result.Failure;
            }
            else
            {
                return Result.Success;
            }
        }

        /// <summary>
        /// Returns null for None. For Access Token As Parameter, the token is decrypted, then
        /// expanded, and both key and token must be non-blank after expansion.
        /// </summary>
        private IAuthenticator GetAuthenticator(IBuildEventHandlerExecutionContext context, int buildId, IBuildEventBuildManager buildManager)
        {
            IAuthenticator authenticator = null;

            // Access Token
            if (this.AuthenticationType == HttpAuthenticationType.AccessTokenAsParameter)
            {
                string expandedAccessToken = buildManager.ExpandQueryExpressionForBuild(buildId, this.AccessToken.Decrypt());
                string expandedAccessTokenKey = buildManager.ExpandQueryExpressionForBuild(buildId, this.AccessTokenKey);
                ParameterType parameterType = this.MapParameterType();

                if (string.IsNullOrWhiteSpace(expandedAccessTokenKey) || string.IsNullOrWhiteSpace(expandedAccessToken))
                {
                    throw new ValidationException("You must provide an access token to use Access Token As Parameter authentication");
                }

                authenticator = new AccessTokenByParameterAuthenticator(expandedAccessTokenKey.Trim(), expandedAccessToken.Trim(), parameterType);
            }
            else if (this.AuthenticationType != HttpAuthenticationType.None)
            {
                // Every other type expands the username and the decrypted password. The password
                // is trimmed only when non-empty, so a null password stays null.
                string expandedUsername = buildManager.ExpandQueryExpressionForBuild(buildId, this.UserName);
                string expandedPassword = buildManager.ExpandQueryExpressionForBuild(buildId, this.Password.Decrypt());

                if (!string.IsNullOrEmpty(expandedPassword))
                {
                    expandedPassword = expandedPassword.Trim();
                }

                switch (this.AuthenticationType)
                {
                    case HttpAuthenticationType.Basic:
                        if (string.IsNullOrWhiteSpace(expandedUsername))
                        {
                            throw new ValidationException("You must provide a Username to use Basic authentication");
                        }

                        authenticator = new HttpBasicAuthenticator(expandedUsername.Trim(), expandedPassword);
                        break;
                    case HttpAuthenticationType.Ntlm:
                        // NTLM falls back to default credentials when UseDefaultCredentials is set
                        // or the username is blank; the warning is logged only in the
                        // blank-username case.
                        if (this.UseDefaultCredentials || string.IsNullOrWhiteSpace(expandedUsername))
                        {
                            if (!this.UseDefaultCredentials)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Warning, "No username supplied - using default credentials", true));
                            }

                            authenticator = new NtlmAuthenticator();
                        }
                        else
                        {
                            authenticator = new NtlmAuthenticator(expandedUsername.Trim(), expandedPassword?.Trim());
                        }

                        break;
                    case HttpAuthenticationType.CredentialsAsParameters:
                        {
                            string expandedUserNameKey = buildManager.ExpandQueryExpressionForBuild(buildId, this.UserNameKey);
                            string expandedPasswordKey = buildManager.ExpandQueryExpressionForBuild(buildId, this.PasswordKey);
                            ParameterType parameterType = this.MapParameterType();

                            // The password itself may be empty here; only the username, username
                            // key and password key are required.
                            if (string.IsNullOrWhiteSpace(expandedUserNameKey) || string.IsNullOrWhiteSpace(expandedUsername) || string.IsNullOrWhiteSpace(expandedPasswordKey))
                            {
                                throw new ValidationException("You must provide a Username, Username Key and Password Key to use Credentials As Parameter authentication");
                            }

                            authenticator = new CredentialsByParameterAuthenticator(expandedUserNameKey.Trim(), expandedUsername.Trim(), expandedPasswordKey.Trim(), expandedPassword, parameterType);
                            break;
                        }
                }
            }

            // An AuthenticationType that matches no case leaves the result null.
            return authenticator;
        }

        /// <summary>
        /// Maps Header to HttpHeader, QueryString to QueryString and Cookie to Cookie; any other
        /// value falls through to GetOrPost.
        /// </summary>
        private ParameterType MapParameterType()
        {
            switch (this.AuthenticationParametersType)
            {
                case AuthenticationParameterTypes.Header:
                    {
                        return ParameterType.HttpHeader;
                    }

                case AuthenticationParameterTypes.QueryString:
                    {
                        return ParameterType.QueryString;
                    }

                case AuthenticationParameterTypes.Cookie:
                    {
                        return ParameterType.Cookie;
                    }
            }

            return ParameterType.GetOrPost;
        }

        /// <summary>
        /// Password and AccessToken are matched case-insensitively and returned as stored, that is
        /// still encrypted; other names go to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (string.Equals(propertyName, "Password", StringComparison.OrdinalIgnoreCase))
            {
                value = this.Password;
                return true;
            }
            else if (string.Equals(propertyName, "AccessToken", StringComparison.OrdinalIgnoreCase))
            {
                value = this.AccessToken;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts the plain value before storing it, so values set this way are encrypted, which
        /// is the form GetAuthenticator decrypts. Other property names go to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (string.Equals(propertyName, "Password", StringComparison.OrdinalIgnoreCase))
            {
                this.Password = value.Encrypt();

                return true;
            }
            else if (string.Equals(propertyName, "AccessToken", StringComparison.OrdinalIgnoreCase))
            {
                this.AccessToken = value.Encrypt();

                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }
    }
}
