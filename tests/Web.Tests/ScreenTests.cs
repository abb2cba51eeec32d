/*
 * Tests the core screens over HTTP against the one RunningWeb shared by the Web collection. Every
 * test sees the data earlier tests created, so user names, project slugs and group names must
 * differ between tests. Pages are fetched with GetAsync and forms posted with PostAsync, while the
 * endpoints the page script calls go through Ajax and return JSON or plain values. HttpClient
 * follows redirects, so RequestMessage.RequestUri is the page finally reached, which the tests use
 * to tell access granted from being sent to the log-in page.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The core screens through the running application: pages fetched and forms posted as a browser and the pages'
    /// script do.
    /// </summary>
    [Collection("Web")]
    public class ScreenTests
    {
        private readonly RunningWeb _web;

        public ScreenTests(RunningWeb web)
        {
            _web = web;
        }

        [Fact]
        public void APageBehindTheLogInIsShownAfterLoggingIn()
        {
            using (var client = _web.NewClient())
            {
                // Without a session the users page redirects to the log-in page, carrying the
                // wanted path in ReturnUrl in encoded form.
                var page = client.GetAsync(_web.BaseUrl + "/administration/users").Result;
                Assert.EndsWith("/account/login?ReturnUrl=%2fadministration%2fusers", page.RequestMessage.RequestUri.ToString());
                Assert.Contains("name=\"password\"", page.Content.ReadAsStringAsync().Result);

                // Posting the log-in form with returnURL lands on that page and sets the session
                // cookie in this client's container.
                var users = client.PostAsync(_web.BaseUrl + "/account/login", RunningWeb.Form(
                    "userName", RunningWeb.AdminUserName, "password", RunningWeb.AdminPassword, "returnURL", "/administration/users")).Result;
                Assert.EndsWith("/administration/users", users.RequestMessage.RequestUri.ToString());
                var html = users.Content.ReadAsStringAsync().Result;
                Assert.Contains("<td class=\"user-name\">admin</td>", html);
                Assert.Contains("Ada Admin", html);

                // After log-off the same client is sent back to the log-in page.
                client.GetAsync(_web.BaseUrl + "/account/logoff").Wait();
                Assert.Contains("/account/login", client.GetAsync(_web.BaseUrl + "/administration/users").Result.RequestMessage.RequestUri.ToString());
            }
        }

        [Fact]
        public void ACreatedUserIsFoundInTheList()
        {
            using (var client = _web.LoggedIn())
            {
                // The JSON answer echoes the created user. The filtered list then must show the
                // user in its name cell and the full name.
                var created = JObject.Parse(_web.Ajax(client, "/administration/users/new", "UserName", "grace", "FirstName", "Grace", "LastName", "Hopper",
                    "Email", "grace@ci.test", "Password", "cobol", "confirmPassword", "cobol", "Enabled", "true", "Enabled", "false"));
                Assert.Equal("grace", (string)created["UserName"]);

                var list = client.GetStringAsync(_web.BaseUrl + "/administration/users?filter=grace").Result;
                Assert.Contains("<td class=\"user-name\">grace</td>", list);
                Assert.Contains("Grace Hopper", list);
            }
        }

        [Fact]
        public void AWrongPasswordAndAnEmptyRequiredFieldComeBackWithTheirMessages()
        {
            using (var client = _web.NewClient())
            {
                var refused = client.PostAsync(_web.BaseUrl + "/account/login", RunningWeb.Form(
                    "userName", RunningWeb.AdminUserName, "password", "wrong", "returnURL", "/administration/users")).Result;
                // A wrong password keeps the client on /account/login with the message shown on
                // the page.
                Assert.EndsWith("/account/login", refused.RequestMessage.RequestUri.ToString());
                Assert.Contains("The user name or password is incorrect.", refused.Content.ReadAsStringAsync().Result);

                var noName = client.PostAsync(_web.BaseUrl + "/account/login", RunningWeb.Form("userName", "", "password", "x", "returnURL", "/")).Result;
                Assert.Contains("The username has not been provided. Please try again.", noName.Content.ReadAsStringAsync().Result);
            }
            using (var client = _web.LoggedIn())
            {
                // Once logged in, the form endpoint answers validation failures as JSON with
                // IsError and ErrorMessage instead of a page.
                var error = JObject.Parse(_web.Ajax(client, "/administration/users/new", "UserName", "", "FirstName", "No", "LastName", "Name",
                    "Email", "no@ci.test", "Password", "x", "confirmPassword", "x"));
                Assert.True((bool)error["IsError"]);
                Assert.Equal("The UserName field is required.", (string)error["ErrorMessage"]);

                // Only the password mismatch message is checked, though other fields are left out
                // too.
                var mismatch = JObject.Parse(_web.Ajax(client, "/administration/users/new", "UserName", "ned", "Password", "x", "confirmPassword", "y"));
                Assert.Equal("Passwords did not match", (string)mismatch["ErrorMessage"]);
            }
        }

        [Fact]
        public void APublisherWithTheSlackPlugInIsAddedAndSendsItsTestMessage()
        {
            using (var client = _web.LoggedIn())
            using (var services = new HttpClient())
            {
                // Registers a channel with the services process, so the plug-in can find the id
                // C0BUILDS for "#builds" when it sends.
                services.PostAsync(_web.ServicesUrl + "/_store/slack/channels", new StringContent("{\"id\":\"C0BUILDS\",\"name\":\"builds\"}")).Wait();
                Assert.Contains("<option value=\"Slack\"", client.GetStringAsync(_web.BaseUrl + "/administration/notification/publishers").Result);
                // The plug-in's settings form is rendered with field names prefixed by "plugIn_".
                Assert.Contains("name=\"plugIn_AccessToken\"", _web.Ajax(client, "/administration/notification/viewplugin", "name", "Slack"));

                // Positions in this array are used below: index 1 is the Id value and indexes 10
                // and 11 are the access token's name and value. Take(10) plus Skip(12) therefore
                // drops exactly the token pair.
                var publisher = new[]
                {
                    "Id", Guid.Empty.ToString(), "Name", "Team Slack", "Enabled", "true", "Enabled", "false", "plugIn", "Slack",
                    "plugIn_AccessToken", "xoxb-web", "plugIn_SubscriptionTypesEnabled", "UsersAndGroups", "plugIn_SubscriptionTypesEnabled", "Channels",
                    "plugIn_DefaultChannel", "#builds", "plugIn_UserName", "Continua CI"
                };
                // Guid.Empty as Id creates a new publisher, and the answer carries its new Id.
                var saved = JObject.Parse(_web.Ajax(client, "/administration/notification/savepublisher", publisher));
                Assert.Equal("Slack", (string)saved["PlugInName"]);
                Assert.Contains("<td class=\"publisher-name\">Team Slack</td>", client.GetStringAsync(_web.BaseUrl + "/administration/notification/publishers").Result);

                // The stored message count is read before and after the validation, which must add
                // exactly one message to the builds channel.
                var before = JArray.Parse(services.GetStringAsync(_web.ServicesUrl + "/_store/slack/messages").Result).Count;
                Assert.Equal("true", _web.Ajax(client, "/administration/notification/validate", publisher));
                var messages = JArray.Parse(services.GetStringAsync(_web.ServicesUrl + "/_store/slack/messages").Result);
                Assert.Equal(before + 1, messages.Count);
                var message = messages.Last();
                Assert.Equal("C0BUILDS", (string)message["channel"]);
                Assert.Contains("validation for publisher *Team Slack* was successful", (string)message["message"]["text"]);
                Assert.Equal("Continua CI", (string)message["message"]["username"]);

                // edited as its form draws it, the subscription types ticked: saved with the token's mask posted back, then
                // tested with the token's field left locked (not posted)
                var form = _web.Ajax(client, "/administration/notification/viewplugin", "name", "Slack", "id", (string)saved["Id"]);
                Assert.Contains("value=\"UsersAndGroups\" checked=\"checked\"", form);
                Assert.Contains("value=\"Channels\" checked=\"checked\"", form);
                publisher[1] = (string)saved["Id"];
                // The mask is posted instead of the token. The later request's "Bearer xoxb-web"
                // header shows the stored token was kept, both on this save and on the validation
                // that omits the token field.
                publisher[11] = "**********";
                Assert.Equal("Team Slack", (string)JObject.Parse(_web.Ajax(client, "/administration/notification/savepublisher", publisher))["Name"]);
                Assert.Equal("true", _web.Ajax(client, "/administration/notification/validate", publisher.Take(10).Concat(publisher.Skip(12)).ToArray()));
                // The last request the services process received is the validation's call to the
                // plug-in's API.
                var received = JArray.Parse(services.GetStringAsync(_web.ServicesUrl + "/_received").Result).Last();
                Assert.Equal("Bearer xoxb-web", (string)received["Headers"]["Authorization"]);

                // Guid.Empty Id and source create a new personal subscription whose answer names
                // the publisher.
                var subscribed = JObject.Parse(_web.Ajax(client, "/account/updatenotification", "Id", Guid.Empty.ToString(), "Name", "My builds",
                    "PublisherId", (string)saved["Id"], "Source.Id", Guid.Empty.ToString()));
                Assert.Equal("Team Slack", (string)subscribed["PublisherName"]);
                var notifications = client.GetStringAsync(_web.BaseUrl + "/account/notifications").Result;
                Assert.Contains("My builds", notifications);
                Assert.Contains("action=\"/account/updatenotification\"", notifications);

                // a channel's subscription, its group left at "(none)"
                var channel = JObject.Parse(_web.Ajax(client, "/administration/notification/updatesubscription", "Name", "Builds channel", "PublisherId", (string)saved["Id"],
                    "Source.Id", Guid.Empty.ToString(), "NotificationTypes", "Build Success", "ChannelOrRoom", "#builds", "Group.Id", ""));
                Assert.Equal("#builds", (string)channel["ChannelOrRoom"]);
                Assert.Contains("Builds channel", client.GetStringAsync(_web.BaseUrl + "/administration/notification/subscriptions").Result);
            }
        }

        [Fact]
        public void APlugInsDefaultTemplateIsShownThenEditedWithHtmlAndReverted()
        {
            using (var client = _web.LoggedIn())
            {
                const string page = "/administration/notification/viewtemplates/Slack?notificationType=Build%20Success";
                // The default Slack template for Build Success ends with "has a status of
                // {{Name}}".
                Assert.Contains("has a status of {{Name}}</textarea>", client.GetStringAsync(_web.BaseUrl + page).Result);

                var saved = JObject.Parse(_web.Ajax(client, "/administration/notification/updatetemplate", "Id", Guid.Empty.ToString(), "NotificationType", "Build Success",
                    "PlugInName", "Slack", "TemplateFormat", "Text", "TemplateContent", "<b>{{Version}}</b> is done"));
                // The saved content comes back HTML-encoded inside the textarea, so the markup is
                // shown as text.
                Assert.Contains("&lt;b&gt;{{Version}}&lt;/b&gt; is done</textarea>", client.GetStringAsync(_web.BaseUrl + page).Result);

                // The revert is addressed by the "index" field of the save's answer. Its answer
                // holds the default content again, and the page no longer shows the edit.
                var reverted = JObject.Parse(_web.Ajax(client, "/administration/notification/reverttemplate", "Id", (string)saved["index"], "NotificationType", "Build Success",
                    "PlugInName", "Slack", "TemplateFormat", "Text", "TemplateContent", "<b>{{Version}}</b> is done"));
                Assert.EndsWith("has a status of {{Name}}", (string)reverted["content"]);
                Assert.DoesNotContain("is done", client.GetStringAsync(_web.BaseUrl + page).Result);
            }
        }

        [Fact]
        public void TheSavedMessageCleanUpIsShownAgainOnThePrivateMessagesPage()
        {
            using (var client = _web.LoggedIn())
            {
                // The save answers with the plain value true; the page must then show each saved
                // value, with Weeks selected.
                Assert.Equal("true", _web.Ajax(client, "/account/saveprivatemessagepreferences", "expiryCount", "3", "expiryType", "Weeks", "maximumCount", "50"));
                var page = client.GetStringAsync(_web.BaseUrl + "/account/privatemessages").Result;
                Assert.Contains("name=\"expiryCount\" value=\"3\"", page);
                Assert.Contains("<option value=\"Weeks\" selected>", page);
                Assert.Contains("name=\"maximumCount\" value=\"50\"", page);
            }
        }
    

        /// <summary>
        /// The test renames Administrators and checks the administrator keeps its rights. It then
        /// creates two users, grants the first the System Administrator role through a new access
        /// control entry, and creates a project with a configuration. The first user may then reach
        /// the users page, the wizard and a variable post. The second is refused by each page and
        /// post with the missing permission named, and cannot grant herself the role.
        /// </summary>
        [Fact]
        public void AccessControlEntriesGrantTheirRolesAndARenamedGroupKeepsItsOwn()
        {
            string carolEntity, role, action;
            using (var client = _web.LoggedIn())
            {
                var groups = client.GetStringAsync(_web.BaseUrl + "/administration/groups").Result;
                // The search starts at the Administrators row, so the first Id and checked member
                // found belong to that group.
                var administrators = groups.Substring(groups.IndexOf("<td class=\"group-name\">Administrators</td>"));
                var id = Regex.Match(administrators, "name=\"Id\" value=\"([^\"]+)\"").Groups[1].Value;
                // The checked member is the administrator. Posting it again as the group's only
                // member keeps it in the renamed group.
                var admin = Regex.Match(administrators, "name=\"Members.Index\" value=\"([^\"]+)\" checked").Groups[1].Value;
                _web.Ajax(client, "/administration/groups/edit", "Id", id, "Name", "Admins", "Description", "", "Members.Index", admin, "Members[" + admin + "].Id", admin);
                Assert.Contains("<td class=\"group-name\">Admins</td>", client.GetStringAsync(_web.BaseUrl + "/administration/groups").Result);
                // The administrator still reaches the users page after the rename, so the group's
                // rights followed it.
                Assert.EndsWith("/administration/users", client.GetAsync(_web.BaseUrl + "/administration/users").Result.RequestMessage.RequestUri.ToString());

                foreach (var name in new[] { "bob", "carol" })
                    _web.Ajax(client, "/administration/users/new", "UserName", name, "FirstName", name, "LastName", "Tester", "Email", name + "@ci.test",
                        "Password", "pw-" + name, "confirmPassword", "pw-" + name, "Enabled", "true", "Enabled", "false");
                var acl = client.GetStringAsync(_web.BaseUrl + "/administration/accesscontrollists").Result;
                var bob = Regex.Match(acl, "<option value=\"([^\"]+)\">bob \\(user\\)").Groups[1].Value;
                carolEntity = Regex.Match(acl, "<option value=\"([^\"]+)\">carol \\(user\\)").Groups[1].Value;
                // The role option is rendered with two spaces before "/>", and the pattern matches
                // that spacing.
                role = Regex.Match(acl, "value=\"([^\"]+)\"  /> System Administrator").Groups[1].Value;
                // The new entry's form action has an id in its path, so it is read from the page
                // rather than built.
                action = Regex.Match(acl, "action=\"(/administration/accesscontrollists/new/[^\"]+)\"").Groups[1].Value;
                _web.Ajax(client, action, "SecurityEntity.Id", bob, "Roles.Index", role, "Roles[" + role + "].Id", role);
                Assert.Contains("<td class=\"acl-entity\">bob</td>", client.GetStringAsync(_web.BaseUrl + "/administration/accesscontrollists").Result);
                _web.Ajax(client, "/administration/projects/new", "Name", "Guarded", "Slug", "guarded", "Description", "");
                _web.Ajax(client, "/guarded/ci/configwizard/start", "id", Guid.Empty.ToString(), "Name", "Main", "Description", "", "Enabled", "true", "Enabled", "false");
            }
            string main;
            using (var bob = _web.LoggedIn("bob", "pw-bob"))
            {
                Assert.EndsWith("/administration/users", bob.GetAsync(_web.BaseUrl + "/administration/users").Result.RequestMessage.RequestUri.ToString());
                var wizard = bob.GetAsync(_web.BaseUrl + "/guarded/ci/configwizard/start/Main").Result;
                Assert.EndsWith("/guarded/ci/configwizard/start/Main", wizard.RequestMessage.RequestUri.ToString());
                // The configuration's id is read from the wizard page so the refused user can
                // later try to edit that same configuration.
                main = Regex.Match(wizard.Content.ReadAsStringAsync().Result, "name=\"id\" value=\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal("Bobs", (string)JObject.Parse(_web.Ajax(bob, "/guarded/administration/projects/addvariable", "Name", "Bobs", "Value", "b", "Description", ""))["Name"]);
            }
            using (var carol = _web.LoggedIn("carol", "pw-carol"))
            {
                // The users page and the wizard both redirect the second user elsewhere.
                Assert.DoesNotContain("/administration/users", carol.GetAsync(_web.BaseUrl + "/administration/users").Result.RequestMessage.RequestUri.ToString());
                Assert.DoesNotContain("/configwizard/", carol.GetAsync(_web.BaseUrl + "/guarded/ci/configwizard/start/Main").Result.RequestMessage.RequestUri.ToString());
                var refused = JObject.Parse(_web.Ajax(carol, "/administration/projects/new", "Name", "Carols", "Slug", "", "Description", ""));
                Assert.Equal("You do not have the permission Projects.Create.", (string)refused["ErrorMessage"]);
                // nor may she change the project through its pages' own posts
                refused = JObject.Parse(_web.Ajax(carol, "/guarded/administration/projects/addvariable", "Name", "Carols", "Value", "c", "Description", ""));
                Assert.Equal("You do not have the permission Projects.Edit.", (string)refused["ErrorMessage"]);
                refused = JObject.Parse(_web.Ajax(carol, "/guarded/ci/configwizard/start", "id", Guid.Empty.ToString(), "Name", "Carols", "Description", "", "Enabled", "true", "Enabled", "false"));
                Assert.Equal("You do not have the permission Configurations.Create.", (string)refused["ErrorMessage"]);
                refused = JObject.Parse(_web.Ajax(carol, "/guarded/ci/configwizard/start", "id", main, "Name", "Main", "Description", "Carol's", "Enabled", "true", "Enabled", "false"));
                Assert.Equal("You do not have the permission Configurations.Edit.", (string)refused["ErrorMessage"]);
                // nor grant herself a role
                _web.Ajax(carol, action, "SecurityEntity.Id", carolEntity, "Roles.Index", role, "Roles[" + role + "].Id", role);
            }
            using (var client = _web.LoggedIn())
                Assert.DoesNotContain("<td class=\"acl-entity\">carol</td>", client.GetStringAsync(_web.BaseUrl + "/administration/accesscontrollists").Result);
        }

        [Fact]
        public void AProjectKeepsItsTypedSlugAndItsVariableIsListedAndOpened()
        {
            using (var client = _web.LoggedIn())
            {
                // The typed slug is kept and used in the project's addresses.
                var project = JObject.Parse(_web.Ajax(client, "/administration/projects/new", "Name", "Alpha Web", "Slug", "alpha", "Description", ""));
                Assert.Equal("alpha", (string)project["Slug"]);
                // the event log links a project by its id
                Assert.EndsWith("/alpha/ci", client.GetAsync(_web.BaseUrl + "/view/1010/" + (string)project["Id"]).Result.RequestMessage.RequestUri.ToString());
                var variable = JObject.Parse(_web.Ajax(client, "/alpha/administration/projects/addvariable", "Name", "Greeting", "Value", "hello", "Description", "Said first"));
                var page = client.GetStringAsync(_web.BaseUrl + "/alpha/administration/projects/view").Result;
                Assert.Contains("<td>Greeting</td>", page);
                Assert.Contains("<td>Said first</td>", page);
                // The add answer gives a GetUrl, and posting to it returns the variable's stored
                // value.
                Assert.Equal("hello", (string)JObject.Parse(_web.Ajax(client, (string)variable["GetUrl"]))["Value"]);
            }
        }

        [Fact]
        public void TheDiagnosticsReportDownloadsAsAZipAndEachActivityLinkOpensItsPage()
        {
            using (var client = _web.LoggedIn())
            {
                // The report is generated first. Its download must be a zip with a single entry
                // whose text starts with "Diagnostics report, ".
                _web.Ajax(client, "/administration/events/generatediagnosticsreport");
                var download = client.GetAsync(_web.BaseUrl + "/administration/events/downloadlatestdiagnosticsreport").Result;
                Assert.Equal("application/zip", download.Content.Headers.ContentType.MediaType);
                using (var zip = new ZipArchive(download.Content.ReadAsStreamAsync().Result))
                using (var report = new StreamReader(zip.Entries.Single().Open()))
                    Assert.StartsWith("Diagnostics report, ", report.ReadToEnd());

                // Creating a group adds an activity. Links are collected only after the
                // "activity-stream" marker, and one of them must be named Testers.
                _web.Ajax(client, "/administration/groups/new", "Name", "Testers", "Description", "");
                var stream = client.GetStringAsync(_web.BaseUrl + "/activities/summary").Result;
                var links = Regex.Matches(stream.Substring(stream.IndexOf("activity-stream")), "<a href=\"([^\"]+)\">([^<]+)</a>").Cast<Match>().ToList();
                Assert.Contains(links, l => l.Groups[2].Value == "Testers");
                foreach (var link in links)
                {
                    // Each href is HTML-decoded before use (e.g. "&amp;" to "&"). Each linked page
                    // must show the link's text inside a table cell.
                    var page = client.GetAsync(_web.BaseUrl + WebUtility.HtmlDecode(link.Groups[1].Value)).Result;
                    Assert.Contains(">" + link.Groups[2].Value + "</td>", page.Content.ReadAsStringAsync().Result);
                }
            }
        }
    }
}
