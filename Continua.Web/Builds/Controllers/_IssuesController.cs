/*
 * Serves the issue connector administration pages: it lists, creates, reads, updates and deletes
 * connectors through IIssueService, and checks a commit-message regex against an issue server URL
 * template. Each action first calls RequirePermission with the same permission. Service calls run
 * inside With<IIssueService> with buffered transfer, and the lambda copies the result into a local
 * variable. The GET Index renders a view and passes failures to HandleException. The other actions
 * answer with JSON and turn failures into JSON through HandleAjaxException. VerifyRegex works only
 * with IssueRegex and placeholder values, without calling the service.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Linq;
using Continua.Shared;

namespace Continua.Web.Builds.Controllers
{
    public class _IssuesController : AdministrationController
    {                

        [HttpGet]
        [Breadcrumb("Issue Connectors", "*Administration")]
        public ActionResult Index()
        {
            RequirePermission("Administration.ManageCIServer");

            // If the service call throws and HandleException returns normally, the view still gets
            // this empty enumeration rather than null.
            var issueConnectors = PageableEnumeration<IssueConnectorDTO>.Empty;
            try
            {
                With<IIssueService>(x => issueConnectors = x.GetIssueConnectorsPaged(Paging.Default), transferMode: TransferMode.Buffered);
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return View(issueConnectors);
        }

        [HttpPost]
        public ActionResult Index(int page, int pageSize, string sort, string filter)
        {
            RequirePermission("Administration.ManageCIServer");

            // Built from the grid request, so the service returns only the requested page, sorted
            // and filtered as asked.
            Paging paging = new Paging(page, pageSize, sort, filter);
            var issueConnectors = PageableEnumeration<IssueConnectorDTO>.Empty;
            try
            {
                With<IIssueService>(x => issueConnectors = x.GetIssueConnectorsPaged(paging), transferMode: TransferMode.Buffered);
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            // Items holds one page, while totalCount is the count across all pages, so the client
            // can size its pager.
            return Json(new { items = issueConnectors, totalCount = issueConnectors.TotalCount });
        }

        /// <summary>
        /// Input validation is off so connector fields may hold markup-like text, such as regex
        /// named groups written with angle brackets.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult New(IssueConnectorDTO iConnectorDTO)
        {
            RequirePermission("Administration.ManageCIServer");

            IssueConnectorDTO issue = null;
            try
            {
                With<IIssueService>(x => issue = x.CreateIssueConnector(iConnectorDTO), transferMode: TransferMode.Buffered);                
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(issue);
        }

        [HttpPost]
        public ActionResult GetIssue(Guid id)
        {
            RequirePermission("Administration.ManageCIServer");

            IssueConnectorDTO issue = null;
            try
            {
                With<IIssueService>(x => issue = x.GetIssueConnector(id), transferMode: TransferMode.Buffered);                
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(issue);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Edit(IssueConnectorDTO iConnectorDTO)
        {
            RequirePermission("Administration.ManageCIServer");

            IssueConnectorDTO issue = null;
            try
            {
                With<IIssueService>(x => issue = x.UpdateIssueConnector(iConnectorDTO), transferMode: TransferMode.Buffered);                
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(issue);
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            RequirePermission("Administration.ManageCIServer");

            try
            {
                // Nothing is returned from the service, so a reply of true only means the call did
                // not throw.
                With<IIssueService>(x => x.DeleteIssueConnector(id), transferMode: TransferMode.Buffered);                
            }
            catch (Exception e)
            {
                return Json(HandleAjaxException(e, false, true, true));
            }

            return Json(true);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult VerifyRegex(string serverUrl, string regex, string text)
        {
            RequirePermission("Administration.ManageCIServer");

            // Returning null from an MVC action gives an empty response, not JSON, so the client
            // gets no IsSuccess flag here.
            if (String.IsNullOrEmpty(serverUrl) || String.IsNullOrEmpty(regex) || String.IsNullOrEmpty(text))
                return null;

            var message = String.Empty;
            var isMatch = true;
            // The regex is HTML-decoded before use. Each token's key is used as the issue id and
            // its value is passed to GenerateLinks as the server URL to use.
            var issueTokens = IssueRegex.ParseIssueIds(text, Server.HtmlDecode(regex));
            IList<String> links = new List<String>();
            foreach (var issueToken in issueTokens)
            {
                var issueId = issueToken.Key;
                var serverUrlToUse = issueToken.Value;
                // A new dictionary is built for each token because "id" is added to it, and adding
                // "id" twice to one dictionary would throw.
                var dummyValues = GetDummyValues(serverUrl);
                dummyValues.Add("id", issueId);
                var generateLink = IssueRegex.GenerateLinks(serverUrl, dummyValues,serverUrlToUse);
                Uri uri = null;
                // An invalid link sets isMatch to false but is still added to links. When several
                // links are invalid, the message names only the last one.
                var isValid = Uri.TryCreate(generateLink, UriKind.Absolute, out uri);
                if (!isValid)
                {
                    isMatch = false;
                    message = String.Format("The generated Issue Server URL '{0}' is not a valid URL.", generateLink);
                }
                links.Add(generateLink);
            }

            // The group check runs only when every generated link was a valid absolute URL.
            if (isMatch)
            {
                if (links.Any())
                {
                    // Each regex group must appear in braces in the server URL. For example, a
                    // group named id needs "{id}" in the URL. IndexOf is case-sensitive here, and
                    // the loop stops at the first missing group.
                    var groups = IssueRegex.GetGroups(regex);
                    foreach (var group in groups)
                    {
                        var formattedGroup = String.Format("{{{0}}}", group);
                        if (serverUrl.IndexOf(formattedGroup) < 0)
                        {
                            message = String.Format("The Issue Server URL does not contain the string <b>{0}</b>. <br/> Add <b>{0}</b> to the Issue Server URL or remove <b>{1}</b> from the commit message regex", formattedGroup, Server.HtmlEncode(string.Format("<{0}>", group)));
                            isMatch = false;
                            break;
                        }
                    }
                }
                else
                {
                    // Regex and text are HTML-encoded because the message itself carries markup
                    // for the client to display.
                    isMatch = false;
                    message = String.Format("The regular expression '<b>{0}</b>' was applied to the commit message: <br/> '<b>{1}</b>' and could not find any matches.", Server.HtmlEncode(regex), Server.HtmlEncode(text));
                }

            }

            // Links are returned even when the check fails, so the client can show what was
            // generated.
            return Json(new { IsSuccess = isMatch, Message = message, Links = links });
        }

        private static Dictionary<string, string> GetDummyValues(string serverUrl)
        {
            var dictionary = new Dictionary<string, string>();
            var tokens = new Dictionary<string, string>();
            tokens.Add("repo.url", "http://www.yourRepositoryUrl.com");
            tokens.Add("repo.host", "www.yourRepositoryHost.com");
            tokens.Add("repo.subdomain", "repositorySubdomain");
            tokens.Add("repo.path", "repositoryPathValue");

            foreach (var token in tokens)
            {
                if (serverUrl.ToLower().Contains(String.Format("{{{0}}}", token.Key)))
                    dictionary.Add(token.Key, token.Value);
            }

            return dictionary;
        }
    }
}
