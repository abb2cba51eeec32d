using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Routing;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Helpers;
using System.Web.Script.Serialization;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared.Constants;
using Continua.Common.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Shared.Configuration;
using Continua.Common.SharedResources;
using Continua.Web.PlugIn;
using Newtonsoft.Json;

namespace Continua.Web
{
    public static class Helpers
    {
        private static string _version;

        public static MvcHtmlString SpanRouteLink(this HtmlHelper helper, string linkText, string routename)
        {
            return SpanRouteLink(helper, linkText, routename, null, null, null);
        }

        public static MvcHtmlString SpanRouteLink(this HtmlHelper helper, string linkText, string routename, object routevalues)
        {
            return SpanRouteLink(helper, linkText, routename, routevalues, null, null);
        }

        public static MvcHtmlString SpanRouteLink(this HtmlHelper helper, string linkText, string routename, object routevalues, object linkHtmlAttributes, object spanHtmlAttributes)
        {
            var urlHelper = new UrlHelper(helper.ViewContext.RequestContext);
            var url = urlHelper.RouteUrl(routename, routevalues);
            var anchor = new TagBuilder("a");
            anchor.MergeAttribute("href", url);

            if (linkHtmlAttributes != null)
            {
                anchor.MergeAttributes(new RouteValueDictionary(linkHtmlAttributes));
            }

            var span = new TagBuilder("span");
            span.InnerHtml = linkText;

            if (spanHtmlAttributes != null)
            {
                span.MergeAttributes(new RouteValueDictionary(spanHtmlAttributes));
            }

            anchor.InnerHtml = span.ToString();
            return MvcHtmlString.Create(anchor.ToString());
        }

        public static string Slug(this HtmlHelper helper)
        {
            string result = String.Empty;
            if (helper.ViewData.ContainsKey("Slug"))
            {
                string slug = (string)helper.ViewData["Slug"];
                if (!String.IsNullOrEmpty(slug)) result = slug;
            }
            return result;
        }

        public static string ProjectName(this HtmlHelper helper)
        {
            if (helper.ViewData.ContainsKey("Project"))
            {
                var project = (EntityDTO)helper.ViewData["Project"];
                return project == null ? string.Empty : project.Name;
            }
            return string.Empty;
        }

        public static string ProjectId(this HtmlHelper helper)
        {
            if (helper.ViewData.ContainsKey("Project"))
            {
                var project = (EntityDTO)helper.ViewData["Project"];
                return project == null ? string.Empty : project.Name;
            }
            return string.Empty;
        }

        public static HtmlString R(this HtmlHelper helper, string resourceName, bool isAttr = false)
        {
            if (isAttr)
            {
                return new HtmlString(HttpUtility.HtmlAttributeEncode(Resources.ResourceManager.GetString(resourceName)));
            }
            return new HtmlString(HttpUtility.HtmlEncode(Resources.ResourceManager.GetString(resourceName)));
        }

        public static HtmlString Option<TSource>(this HtmlHelper helper, TSource source, Func<TSource, object> valueFunc, Func<TSource, object> textFunc, object selected)
        {
            object value = valueFunc(source);
            object text = textFunc(source);

            bool isSelected = Equals(selected, value);

            return new HtmlString(String.Format(CultureInfo.CurrentCulture, 
                "<option value=\"{0}\" {2}>{1}</option>",
                (value == null) ? String.Empty : HttpUtility.HtmlAttributeEncode(value.ToString()),
                HttpUtility.HtmlEncode(text),
                (isSelected ? "selected=\"selected\"" : String.Empty)));
        }

        public static bool TryGetValue<T>(this ViewDataDictionary dictionary, string key, out T value)
        {
            object objVal;
            if (dictionary.TryGetValue(key, out objVal))
            {
                value = (T)objVal;
                return true;
            }
            value = default(T);
            return false;
        }

        public static bool TryGetValue<T>(this RouteValueDictionary dictionary, string key, out T value)
        {
            object objVal;
            if (dictionary.TryGetValue(key, out objVal))
            {
                value = (T)objVal;
                return true;
            }
            value = default(T);
            return false;
        }

        public static string GetFullName(this IIdentity identity)
        {
            var continuaIdentity = identity as ContinuaIdentity;
            if (continuaIdentity != null && continuaIdentity.User != null)
            {
                return continuaIdentity.User.FullName;
            }
            return identity.Name;
        }

        public static string GetEmail(this IIdentity identity)
        {
            var continuaIdentity = identity as ContinuaIdentity;
            if (continuaIdentity != null && continuaIdentity.User != null)
            {
                return continuaIdentity.User.Email;
            }
            return String.Empty;
        }

        public static bool IsGuest(this IIdentity identity)
        {
            var continuaIdentity = identity as ContinuaIdentity;
            if (continuaIdentity != null)
            {
                return continuaIdentity.User.Id == WellKnownID.User.Guest;
            }
            return false;
        }

        public static Guid GetUserId(this IIdentity identity)
        {
            var continuaIdentity = identity as ContinuaIdentity;
            if (continuaIdentity != null)
            {
                return continuaIdentity.User.Id;
            }
            return Guid.Empty;
        }

        public static bool IsWindowsIdentity(this IIdentity identity)
        {
            var continuaIdentity = identity as ContinuaIdentity;
            if (continuaIdentity != null)
            {
                return continuaIdentity.IsWindowsIdentity;
            }

            if (identity is WindowsIdentity)
            {
                return true;
            }

            return false;
        }
        
        public static ContinuaIdentity AsContinuaIdentity(this IIdentity identity)
        {
            return identity as ContinuaIdentity;
        }

        public static ContinuaPrincipal AsContinuaPrincipal(this IPrincipal principal)
        {
            return principal as ContinuaPrincipal;
        }

        public static string Recursively<TSource>(this HtmlHelper helper, TSource source, Func<TSource, string, object> getValue, Func<TSource, IEnumerable<TSource>> getProperty, string prefix = "&nbsp;&nbsp;&nbsp;&nbsp;")
        {
            var buffer = new System.Text.StringBuilder();

            Action<TSource, string> appendValue = null;
            appendValue = (s, p) =>
            {
                buffer.Append(getValue(s, p));
                var prop = getProperty(s);
                if (prop != null)
                {
                    foreach (TSource value in prop)
                    {
                        appendValue(value, p + prefix);
                    }
                }
            };

            appendValue(source, String.Empty);

            return buffer.ToString();
        }

        public static string ToHumanizedSummary(this DateTime? date, TimeZoneOffsetInfo offsetInfo, bool ignoreFutureDateTimes = true)
        {
            if (date.HasBeenSet())
            {
                return ToHumanizedSummary((DateTime)date, offsetInfo, ignoreFutureDateTimes);
            }
            return "Never";
        }

        public static string ToHumanizedSummary(this DateTime date, TimeZoneOffsetInfo offsetInfo, bool ignoreFutureDateTimes = true)
        {
            var now = ToClientTime(DateTime.UtcNow, offsetInfo);
            var clientDate = ToClientTime(date, offsetInfo);

            if (ignoreFutureDateTimes && clientDate > now)
            {
                return "Recently";
            }

            if (clientDate.Date == now.Date)
            {
                return string.Format("{0} ago", (now - clientDate).ToHumanizedSummary());
            }

            if (clientDate.Date == now.Date.AddDays(-1))
            {
                return string.Format("Yesterday at {0}", clientDate.ToShortTimeString());
            }

            if (clientDate.Date == now.Date.AddDays(1))
            {
                return string.Format("Tomorrow at {0}", clientDate.ToShortTimeString());
            }

            var days = now.Date.Subtract(clientDate.Date).Days;
            if (days > 0)
            {
                if (days < 14)
                {
                    return string.Format("{0} days ago", days);
                }
            }
            else
            {
                if (days > -14)
                {
                    return string.Format("In {0} days", Math.Abs(days));
                }
            }

            var weeks = Math.Floor(now.Date.Subtract(clientDate.Date).Days/7m);
            if (weeks > 0)
            {
                return string.Format("{0} weeks ago", weeks);
            }
            return string.Format("In {0} weeks ", (int)Math.Abs(weeks));
        }

        public static string ToShortTimeString(this DateTime? dateTime, TimeZoneOffsetInfo offsetInfo)
        {
            if (dateTime == null)
            {
                return string.Empty;
            }
            return ToClientTime(dateTime.Value, offsetInfo).ToShortTimeString();
        }

        public static DateTime? ToClientTime(this DateTime? dateTime, TimeZoneOffsetInfo offsetInfo)
        {
            if (dateTime == null)
            {
                return dateTime;
            }
            return ToClientTime(dateTime.Value, offsetInfo);
        }

        public static DateTime ToClientTime(this DateTime dateTime, TimeZoneOffsetInfo offsetInfo)
        {
            var timeToConvert = dateTime.Kind == DateTimeKind.Utc
                ? dateTime.ToLocalTime()
                : dateTime;

            var offSet = timeToConvert.IsDaylightSavingTime()
                ? offsetInfo.DST
                : offsetInfo.Standard;

            return dateTime.ToClientTime(offSet);
        }

        public static DateTime? ToUTCTime(this DateTime? dateTime, TimeZoneOffsetInfo offsetInfo)
        {
            if (dateTime == null)
            {
                return dateTime;
            }
            return ToUTCTime(dateTime.Value, offsetInfo);
        }

        public static DateTime ToUTCTime(this DateTime dateTime, TimeZoneOffsetInfo offsetInfo)
        {
            var timeToConvert = dateTime.Kind == DateTimeKind.Utc
                ? dateTime.ToLocalTime()
                : dateTime;

            var offSet = timeToConvert.IsDaylightSavingTime()
                ? offsetInfo.DST
                : offsetInfo.Standard;

            return dateTime.ToUTCTime(offSet);
        }

        /// <summary>
        /// Converts any object to JSON
        /// </summary>
        public static string JsonEncode(this object value)
        {
            if (value is DynamicJsonArray)
            {
                return Json.Encode(value);
            }
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            return serializer.Serialize(value);
        }

        public static HtmlString ToJson(this object value)
        {
            var serializer = new DataContractJsonSerializer(value.GetType());

            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);

                // Reset Stream
                ms.Seek(0, SeekOrigin.Begin);

                using (var reader = new StreamReader(ms))
                {
                    return new HtmlString(reader.ReadToEnd());
                }
            }
        }

        public static T FromJson<T>(this string value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                var writer = new StreamWriter(ms);
                writer.Write(value);
                writer.Flush();

                // Reset Stream
                ms.Seek(0, SeekOrigin.Begin);

                return serializer.ReadObject(ms) as T;
            }
        }
        
        public static HtmlString RenderPlugIn(
            this HtmlHelper helper, 
            TimeZoneOffsetInfo timeZoneOffsetInfo,
            PlugInDescription description, 
            PlugInDTO plugIn)
        {
            var permissionList = GetPermissions(helper);
            var renderer = new PlugInPropertyRenderer(
                timeZoneOffsetInfo,
                description, 
                plugIn, 
                permissionList,
                false);
            return renderer.Render();
        }

        public static string CurrentModuleName(this HtmlHelper helper)
        {
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            if (moduleName == null)
            {
                return "CI";
            }
            
            var app = (MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance;
            WebModule webModule;
            if (app.WebModuleRegistry.TryGetModuleByAreaName(moduleName.ToLower(), out webModule))
            {
                return webModule.AreaName;
            }
            return "CI";
        }

        public static bool ModuleUsesProjectMenu(this HtmlHelper helper)
        {
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            if (moduleName == null)
            {
                return true;
            }

            var app = (MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance;
            WebModule webModule;
            if (app.WebModuleRegistry.TryGetModuleByAreaName(moduleName.ToLower(), out webModule))
            {
                return webModule.ModuleNeedsProjectMenu;
            }
            return true;
        }
        
        /// <summary>
        /// Return HTML to render a project selector.
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        public static HtmlString RenderProjectSelector(this HtmlHelper helper, UrlHelper Url)
        {
            SecurableEntityDTO project;
            if (!helper.ViewContext.ViewData.TryGetValue("project", out project))
            {
                return new HtmlString(string.Empty);
            }

            var buffer = new StringBuilder();

            string overviewRoute;
            string name;
            if (project == null)
            {
                name = "All Projects";
                overviewRoute = "/ci";
            }
            else
            {
                name = helper.Encode(project.Name);
                overviewRoute =
                    Url.Action("index", "projects",
                        new
                        {
                            slug = project.Slug.ToLower()
                        });
            }
            buffer.AppendFormat("<a href=\"{0}\" id=\"current-project-name\" class=\"btn continua-default-btn\">", overviewRoute);
            buffer.AppendFormat("<span class=\"current-project-name\">{0}</span>", name);

            buffer.Append("</a>");

            return new HtmlString(buffer.ToString());
        }

        public static HtmlString GetProjectFormatUrl(this HtmlHelper helper, UrlHelper urlHelper)
        {
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            if (moduleName == null || moduleName.ToLower() == "administration")
            {
                moduleName = "CI";
            }
            var area = ((MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance).WebModuleRegistry.Modules.FirstOrDefault(x => x.AreaName == moduleName);
            if (area != null)
            {
                return new HtmlString(area.GetDefaultUrl(urlHelper, "_placeholder_").Replace("_placeholder_", "{0}"));
            }
            return new HtmlString(string.Empty);

        }

        public static HtmlString GetAllProjectsUrl(this HtmlHelper helper, UrlHelper urlHelper)
        {
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            if (moduleName == null || moduleName.ToLower() == "administration")
            {
                moduleName = "CI";
            }
            var area = ((MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance).WebModuleRegistry.Modules.FirstOrDefault(x => x.AreaName == moduleName);
            if (area != null)
            {
                return new HtmlString(area.GetDefaultUrl(urlHelper, string.Empty));
            }
            return new HtmlString(string.Empty);
        }

        /// <summary>
        /// Return HTML to render a module menu.
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        public static HtmlString RenderModuleMenu(this HtmlHelper helper)
        {
            var modules = ((MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance).WebModuleRegistry.Modules;
            string slug;
            helper.ViewContext.RouteData.Values.TryGetValue("slug", out slug);
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            var buffer = new StringBuilder();

            foreach (var module in modules.OrderBy(x => x.Name))
            {
                    buffer.AppendFormat("<li><a href=\"/{0}\"><span class=\"continua-icon-normal icon-module-menu icon-{1}\"></span><span class=\"continua-icon-normal\">&nbsp;&nbsp;{2}</span></a></li>",
                        module.Name.ToLower(),
                        module.Name.ToLower(),
                        HttpUtility.HtmlEncode(module.Name));
            }

            return new HtmlString(buffer.ToString());
        }

        /// <summary>
        /// Return HTML to render a module menu.
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        public static HtmlString RenderMenu(
            this HtmlHelper helper,
            Func<WebModule, Menu> menuSelector, 
            UrlHelper urlHelper)
        {
            var modules = ((MvcApplication)helper.ViewContext.HttpContext.ApplicationInstance).WebModuleRegistry.Modules;
            string slug;
            helper.ViewContext.RouteData.Values.TryGetValue("slug", out slug);
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            var buffer = new StringBuilder();
            foreach (var module in modules.OrderBy(x => x.Menu.Weight))
            {
                var menu = menuSelector(module);
                if (menu != null)
                {
                    buffer.AppendLine("<li>");
                    buffer.AppendFormat("<a href=\"{0}\">{1}</a>", menu.Url(urlHelper, slug), HttpUtility.HtmlEncode(menu.Title));
                    buffer.AppendLine();
                    if (menu.Items.Count > 0)
                    {
                        buffer.AppendLine("<ul>");

                        foreach (var item in menu.Items)
                        {
                            string cssClass = string.Empty;
                            if (item.CssClasses != null && item.CssClasses.Count > 0)
                            {
                                cssClass = "class=\"" + string.Join(" ", item.CssClasses) + "\" ";
                            }

                            buffer.AppendFormat("<li><a {0}href=\"{1}\">{2}</a></li>", cssClass, item.Url(urlHelper, slug), HttpUtility.HtmlEncode(item.Title));
                            buffer.AppendLine();
                        }

                        buffer.Append("</ul>");
                    }

                    buffer.Append("</li>");
                }
            }

            return new HtmlString(buffer.ToString());
        }

        /// <summary>
        /// Return a string from the parameters passed if the current module routeData matches
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        /// <param name="expected">Module</param>
        /// <param name="result">Text to be rendered on match</param>
        /// <returns>HTML to render on match</returns>
        public static string IfAreaEq(this HtmlHelper helper, string expected, string result)
        {
            string moduleName;
            helper.ViewContext.RouteData.DataTokens.TryGetValue("area", out moduleName);
            if (string.IsNullOrEmpty(expected) && string.IsNullOrEmpty(moduleName))
            {
                return result;
            }

            return string.Equals(moduleName, expected, StringComparison.OrdinalIgnoreCase) ? result : string.Empty;
        }

        public static string IfAction(this HtmlHelper helper, string action, string text, string elseText = "")
        {
            string currentAction = helper.ViewContext.RouteData.GetRequiredString("action");

            if (string.Equals(currentAction, action, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }

            return elseText;
        }

        /// <summary>
        /// Return a string from the parameters passed if the current module routeData matches
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        /// <param name="routeData">Route for these string comparisons</param>
        /// <param name="text">Text to be rendered on match</param>
        /// <returns>HTML to render on match</returns>
        public static HtmlString IfRoute(this HtmlHelper helper, object routeData, string text, bool encode = true)
        {
            RouteValueDictionary values = new RouteValueDictionary(routeData);
            foreach (var key in values.Keys)
            {
                object value = values[key];
                object switchValue;

                if (!helper.ViewContext.RouteData.Values.TryGetValue(key, out switchValue))
                {
                    return new HtmlString(string.Empty);
                }

                if (switchValue is string && value is string)
                {
                    if (string.Equals((string)value, (string)switchValue, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    return new HtmlString(string.Empty);
                }

                if (!Equals(value, switchValue))
                {
                    return new HtmlString(string.Empty);
                }
            }
            return new HtmlString(encode ? HttpUtility.HtmlEncode(text) : text);
        }

        /// <summary>
        /// Return one of the strings passed depending on the value
        /// </summary>
        /// <param name="helper">Extention method helper</param>
        /// <param name="value">value true or false</param>
        /// <param name="text">text to be rendered on match</param>
        /// <param name="text2">text to be rendered on no match</param>
        /// <returns>HTML to render on match</returns>
        public static HtmlString If(this HtmlHelper helper, bool value, string text, string text2 = "")
        {
            if (value)
            {
                return new HtmlString(text);
            }
            return new HtmlString(text2);
        }

        public static HtmlString IfNotNull<T>(this HtmlHelper helper, T item, Func<T, string> selector, Func<string> nullCase = null) where T : class
        {
            if (item != null)
            {
                return new HtmlString(selector(item));
            }

            if (nullCase != null)
            {
                return new HtmlString(nullCase());
            }

            return new HtmlString(string.Empty);
        }

        /// <summary>
        /// Returns a ReturnUrl string using the following logic
        /// 1. If the ReturnUrl is already specified then use it
        /// 2. Else if the browsers HTTP_REFERER is the same website then use that
        /// 3. Otherwise, if there is no HTTP_REFERER, use the root path i.e. "/"
        /// </summary>
        public static string ReturnUrl(this UrlHelper helper)
        {
            var requestUri = helper.RequestContext.HttpContext.Request.Url;
            var referrerUri = helper.RequestContext.HttpContext.Request.UrlReferrer;
            var returnUrl = helper.RequestContext.HttpContext.Request.Params["ReturnURL"];
            if (returnUrl == null)
            {
                if (referrerUri == null)
                {
                    returnUrl = "/";
                }
                else
                {
                    if (requestUri.Host.Equals(referrerUri.Host, StringComparison.OrdinalIgnoreCase) &&
                        requestUri.Port == referrerUri.Port)
                    {
                        returnUrl = referrerUri.AbsolutePath;
                    }
                }
            }
            return returnUrl;
        }

        public static HtmlString AjaxAction(this HtmlHelper helper, string action, string controller, string id)
        {
            var url = new UrlHelper(helper.ViewContext.RequestContext);
            if (action.Contains('_') || controller.Contains('_') || id.Contains('_'))
            {
                return new HtmlString("ERROR");
            }
            return new HtmlString(HttpUtility.HtmlAttributeEncode(url.Action(action, controller, new { id = id }).Replace('/', '_')));
        }

        public static HtmlString SimpleLink(this HtmlHelper html, string text, string url)
        {
            return new HtmlString(string.Format("<a href=\"{0}\">{1}</a>",
                HttpUtility.HtmlAttributeEncode(url),
                HttpUtility.HtmlEncode(text)
                ));
        }

        public static HtmlString ReturnLink(this HtmlHelper helper, string text, string returnUrl = null)
        {
            var returnHref = helper.ReturnHref(returnUrl);
            return new HtmlString(string.Format("<a href=\"{0}\">{1}</a>", returnHref, HttpUtility.HtmlEncode(text)));
        }

        public static HtmlString ReturnHref(this HtmlHelper helper, string returnUrl = null)
        {
            var requestUri = helper.ViewContext.RequestContext.HttpContext.Request.Url;
            var referrerUri = helper.ViewContext.RequestContext.HttpContext.Request.UrlReferrer;
            if (returnUrl == null)
            {
                if (referrerUri == null)
                {
                    returnUrl = "/";
                }
                else
                {
                    if (requestUri.Host.Equals(referrerUri.Host, StringComparison.OrdinalIgnoreCase) &&
                        requestUri.Port == referrerUri.Port)
                    {
                        returnUrl = referrerUri.AbsolutePath;
                    }
                }
            }
            return new HtmlString(HttpUtility.HtmlAttributeEncode(returnUrl));
        }

        public static HtmlString GetExceptionMessage(this HtmlHelper helper, Exception ex)
        {
            return helper.ToSafeHtml(ex.ToDetailedString());
        }

        public static HtmlString RenderBreadcrumb(this HtmlHelper helper)
        {
            var writer = new StringBuilder();
            writer.AppendLine("<ul class=\"continua-breadcrumb\">");
            Queue<BreadcrumbNode> nodes;
            if (helper.ViewData.TryGetValue("breadcrumb", out nodes))
            {
                while (nodes.Count > 0)
                {
                    var node = nodes.Dequeue();
                    if (string.IsNullOrEmpty(node.Url))
                    {
                        writer.Append("<li class=\"active\">" + HttpUtility.HtmlEncode(node.Text));
                    }
                    else
                    {
                        writer.AppendFormat("<li><a href=\"{0}\">{1}</a>", node.Url, HttpUtility.HtmlEncode(node.Text));
                    }

                    writer.AppendLine("</li>");
                }
            }
            writer.Append("</ul>");
            return new HtmlString(writer.ToString());
        }

        public static bool HasQuickActions(this HtmlHelper helper)
        {
            List<string> menu;
            return helper.ViewData.TryGetValue("quicklinks", out menu) && menu.Count > 0;
        }

        public static HtmlString RenderActionMenu(this HtmlHelper helper)
        {
            var writer = new StringBuilder();
            writer.AppendLine("<ul class=\"dropdown-menu continua-dropdown-menu\">");
            writer.Append("<li class=\"dropdown-header\">Tasks</li>");
            List<string> menu;
            if (helper.ViewData.TryGetValue("quicklinks", out menu))
            {
                for (int i = menu.Count - 1; i >= 0; i--)
                {
                    var item = menu[i];
                    writer.Append("<li>");
                    writer.Append(item);
                    writer.Append("</li>");
                }
            }
            writer.Append("</ul>");
            return new HtmlString(writer.ToString());
        }

        public static HtmlString RenderQuickLinks(this HtmlHelper helper)
        {
            var writer = new StringBuilder();
            writer.AppendLine("<ul class=\"quicklinks\">");
            List<string> menu;
            if (helper.ViewData.TryGetValue("quicklinks", out menu))
            {
                foreach (var item in menu)
                {
                    writer.Append("<li>");
                    writer.Append(item);
                    writer.Append("</li>");
                }
            }
            writer.Append("</ul>");
            return new HtmlString(writer.ToString());
        }

        public static HtmlString EnumToString<T>(this HtmlHelper helper, T @enum, bool sentenceCase = false,
            bool addSpacesBetweenWords = true, bool lowerCase = false)
        {
            return new HtmlString(EnumToString(@enum, sentenceCase, addSpacesBetweenWords, lowerCase));
        }

        public static HtmlString EnumToString<T>(this HtmlHelper helper, T? @enum, bool sentenceCase = false,
            bool addSpacesBetweenWords = true, bool lowerCase = false) where T : struct
        {
            if (!@enum.HasValue)
            {
                return new HtmlString(string.Empty);
            }
            return helper.EnumToString(@enum.Value, sentenceCase, addSpacesBetweenWords, lowerCase);
        }

        public static string EnumToString<T>(T @enum, bool sentenceCase = false,
            bool addSpacesBetweenWords = true, bool lowerCase = false)
        {
            var caseChangeType = CaseChangeType.Unchanged;
            if (lowerCase)
            {
                caseChangeType = CaseChangeType.LowerCase;
            }
            else if (sentenceCase)
            {
                caseChangeType = CaseChangeType.SentenceCase;
            }

            string value = Enum.GetName(typeof(T), @enum);
            if (addSpacesBetweenWords)
            {
                value = value.DeCamelCase(caseChangeType);
            }
            else
            {
                if (caseChangeType == CaseChangeType.LowerCase)
                {
                    value = value.ToLowerInvariant();
                }
                else if (caseChangeType == CaseChangeType.SentenceCase)
                {
                    value = value.Substring(0, 1) + value.Substring(1).ToLowerInvariant();
                }
            }
            return value;
        }

        public static HtmlString OptionsFromEnum<TEnum>(this HtmlHelper helper, bool selectFirst = false, bool includeEmpty = true, bool useOrdinalValue = true, bool reverseOrder = false)
        {
            var enumValues = Enum.GetValues(typeof(TEnum));
            var writer = new StringBuilder();
            if (includeEmpty)
            {
                writer.AppendLine(string.Format(CultureInfo.CurrentCulture, "<option value=\"\"></option>"));
            }

            if (reverseOrder)
            {
                Array.Reverse(enumValues);
            }
            foreach (var item in enumValues)
            {
                var text = Enum.GetName(typeof(TEnum), item).DeCamelCase(CaseChangeType.SentenceCase);
                if (text == "Date time")
                {
                    text = "Date and Time";
                }
                else if (text == "Numeric")
                {
                    text = "Number";
                }

                string value = useOrdinalValue ? ((int)item).ToString() : Enum.GetName(typeof (TEnum), item);
                string selected = selectFirst ? " selected=\"selected\"" : string.Empty;
                text = HttpUtility.HtmlEncode(text);
                writer.AppendFormat(CultureInfo.CurrentCulture, "<option value=\"{0}\"{1}>{2}</option>\n", value, selected, text);
                selectFirst = false;
            }
            return new HtmlString(writer.ToString());
        }

        public static HtmlString OptionsFromPlugInPropertyTypeEnum(this HtmlHelper helper, bool selectFirst = false, bool includeEmpty = true, bool useOrdinalValue = true)
        {
            var enumValues = Enum.GetValues(typeof(PlugInPropertyType));
            var writer = new StringBuilder();
            if (includeEmpty)
            {
                writer.AppendLine("<option value=\"\">(none)</option>");
            }

            foreach (var item in enumValues)
            {
                var text = Enum.GetName(typeof(PlugInPropertyType), item).DeCamelCase(CaseChangeType.SentenceCase);
                if (text == "Boolean")
                {
                    text = "Single Checkbox";
                }
                else if (text == "Numeric")
                {
                    text = "Number";
                }
                else if (text == "Date time")
                {
                    text = "Date and Time";
                }
                else if (text == "Selection")
                {
                    text = "Dropdown Select";
                }
                else if (text == "Multiple selection")
                {
                    text = "Checkbox Select";
                }

                var validElementTypes = GetValidElementTypes(item);
                writer.AppendFormat(CultureInfo.CurrentCulture,
                    "<option value=\"{0}\"{1}{2}>{3}</option>\n",
                    useOrdinalValue ? ((int) item).ToString() : Enum.GetName(typeof (PlugInPropertyType), item),
                    selectFirst ? " selected=\"selected\"" : string.Empty,
                    string.IsNullOrEmpty(validElementTypes) ? string.Empty : string.Format(" data-validelementTypes=\"{0}\"", validElementTypes),
                    HttpUtility.HtmlEncode(text));
                selectFirst = false;
            }
            return new HtmlString(writer.ToString());
        }

        private static string GetValidElementTypes(object value)
        {
            var elementTypes = new List<Common.Expressions.ElementType>();
            var attributes = value.GetType().GetField(value.ToString())
                   .GetCustomAttributes(typeof(ValidElementTypes), false) as ValidElementTypes[];
            if (attributes.Length > 0)
            {
                foreach (var elementType in attributes[0].Items)
                {
                    elementTypes.Add((Common.Expressions.ElementType)Enum.Parse(typeof(Common.Expressions.ElementType), elementType, true));
                }
            }
            return string.Join(",", elementTypes.ToArray());
        }

        public static HtmlString Or(this HtmlString original, string value, bool encode = true)
        {
            if (original == null || original.ToString().Length == 0)
            {
                return new HtmlString(encode ? HttpUtility.HtmlEncode(value) : value);
            }
            return original;
        }

        public static HtmlString Or(this string original, string value, bool encode = true)
        {
            if (string.IsNullOrEmpty(original))
            {
                return new HtmlString(encode ? HttpUtility.HtmlEncode(value) : value);
            }
            return new HtmlString(encode ? HttpUtility.HtmlEncode(original) : original);
        }

        public static HtmlString ToSafeHtml(this HtmlHelper helper, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new HtmlString(string.Empty);
            }
            string temp = string.Empty;

            if (value.StartsWith("#HTML:"))
            {
                temp = value.Substring("#HTML:".Length);
                temp = temp.RemoveHtmlXss();
            }
            else
            {
                temp = HttpUtility.HtmlEncode(value).Replace("\n", "<br />");
            }

            temp = temp.ReplaceLinks((type, id, text) =>
            {
                return helper.RouteLink(text, "GenericView", new { type = type, id = id }).ToString();
            });

            return new HtmlString(temp);
        }

        public static HtmlString ToSafeHtmlVariableValue(this HtmlHelper helper, TimeZoneOffsetInfo timeZoneOffsetInfo, Variables.Common.DataTransferObjects.VariableDTO variable)
        {
            string value = variable.Value;
            if (string.IsNullOrEmpty(value))
            {
                return new HtmlString(string.Empty);
            }

            if (variable.MaskValue)
            {
                return new HtmlString("**********");
            }

            switch (variable.ElementType)
            {
                case Common.Expressions.ElementType.DateTime:
                case Common.Expressions.ElementType.Time:
                case Common.Expressions.ElementType.Date:
                    Continua.Web.Utils.DatePickerUtils.ConvertDateTimeVariableValue(timeZoneOffsetInfo, variable);
                    return new HtmlString(variable.Value);
                case Common.Expressions.ElementType.TreeSelect:
                    return new HtmlString("**********");
                case Common.Expressions.ElementType.DbDataTreeSelect:
                    return new HtmlString(variable.Value);
                case Common.Expressions.ElementType.GenericText:
                default:
                    return new HtmlString(value.Replace("\n", "<br />").RemoveHtmlXss());
            }
        }

        public static HtmlString RenderLinksIn(this HtmlHelper helper, string value, string filter = null)
        {
            value = HttpUtility.HtmlEncode(value).Replace("\n", "<br />");
            value = value.ReplaceLinks((type, id, text) =>
            {
                return helper.RouteLink(text, "GenericView", new { type = type, id = id }).ToString();
            });

            if (filter != null)
            {
                value = value.HighlightFilterInHtmlText(filter);
            }
            return new HtmlString(value);
        }

        public static string GenerateQuickLink(string linkName, string linkUrl, string classes = "")
        {
            return "<a href=\"" + linkUrl + "\" class=\"" + classes + "\" >" + linkName + "</a>";
        }

        public static string GenerateTitle(this HtmlHelper helper, string pageName, string itemName = null, string sectionName = null)
        {
            string productName = HttpUtility.HtmlEncode(Resources.ResourceManager.GetString("Product_Name")) + " CI";
            string breadCrumb =  string.IsNullOrWhiteSpace(sectionName) ? pageName : pageName + " " + sectionName;

            return (string.IsNullOrWhiteSpace(itemName) ? breadCrumb : breadCrumb + " - " + itemName)
                    + " - " + productName;
        }

        public static HtmlString Require(this HtmlHelper helper, string permissions, Func<HtmlString> func)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller != null)
            {
                if (controller.HasAllPermissions(permissionList))
                {
                    return func();
                }
            }

            return new HtmlString(string.Empty);
        }

        public static HtmlString Require(this HtmlHelper helper, SecurableDTO securable, string permissions, Func<HtmlString> func)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller != null)
            {
                if (controller.HasAllPermissions(securable, permissionList))
                {
                    return func();
                }
            }

            return new HtmlString(string.Empty);
        }

        public static HtmlString RequireAny(this HtmlHelper helper, string permissions, Func<HtmlString> func)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller != null)
            {
                if (controller.HasAnyPermission(permissionList))
                {
                    return func();
                }
            }

            return new HtmlString(string.Empty);
        }

        public static HtmlString RequireAny(this HtmlHelper helper, SecurableDTO securable, string permissions, Func<HtmlString> func)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller != null)
            {
                if (controller.HasAnyPermission(securable, permissionList))
                {
                    return func();
                }
            }

            return new HtmlString(string.Empty);
        }

        public static bool AnyProjectHasAnyPermission(this HtmlHelper helper, string permissions, bool includeGlobal = true)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.AnyProjectHasAnyPermission(includeGlobal, permissionList);

        }

        public static bool AnyConfigurationHasAnyPermission(this HtmlHelper helper, string permissions, bool includeGlobal = true)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.AnyConfigurationHasAnyPermission(includeGlobal, permissionList);
        }

        public static bool HasPermissions(this HtmlHelper helper, string permissions)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAllPermissions(permissionList);
        }

        public static bool HasPermissions(this HtmlHelper helper, ISecurableDTO securable, string permissions)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAllPermissions(securable, permissionList);
        }

        public static bool HasAnyPermissionsInCategory(this HtmlHelper helper, string category)
        {
            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAnyPermissionsInCategory(category);
        }

        public static bool HasAnyPermissions(this HtmlHelper helper)
        {
            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAnyPermission();
        }

        public static IList<PermissionDTO> GetPermissions(this HtmlHelper helper)
        {
            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return new List<PermissionDTO>();
            }
            return controller.GetPermissions();
        }

        public static bool HasAnyPermissions(this HtmlHelper helper, params string[] permissions)
        {
            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAnyPermission(permissions);
        }

        public static bool HasAnyPermissions(this HtmlHelper helper, string permissions)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAnyPermission(permissionList);
        }

        public static bool HasAnyPermissions(this HtmlHelper helper, SecurableDTO securable, string permissions, Func<HtmlString> func)
        {
            var permissionList = permissions
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            var controller = helper.ViewContext.Controller as ContinuaController;
            if (controller == null)
            {
                return false;
            }
            return controller.HasAnyPermission(securable, permissionList);
        }

        public static IHtmlString MetaAcceptLanguage<t>(this HtmlHelper<t> html)
        {
            var encoded = HttpUtility.HtmlAttributeEncode(Thread.CurrentThread.CurrentUICulture.ToString());
            return new HtmlString($"<meta name=\"accept-language\" content=\"{encoded}\">");
        }

        public static bool InDebugMode(this HtmlHelper helper)
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        public static HtmlString ToSafeRawHtml(this HtmlHelper helper, string value, bool removeAllHtmlTags = false)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new HtmlString(string.Empty);
            }
            string temp = value.RemoveHtmlXss();

            if (removeAllHtmlTags)
            {
                temp = temp.StripHtmlTags();
            }
            return new HtmlString(temp);
        }

        public static string ServerVersion(this HtmlHelper helper)
        {
            if (string.IsNullOrWhiteSpace(_version))
            {
                _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }

            return _version;
        }

    }
    
}
