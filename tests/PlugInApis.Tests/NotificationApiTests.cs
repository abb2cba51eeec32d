/*
 * Tests NotificationModelConverter, which turns an INotificationModel into a DotLiquid Hash for
 * templates, and the description mapping of NotificationEventType. The test types give the
 * converter one of each shape it treats differently: strings, enums, a DateTime, a nested model, a
 * list of models, and string dictionaries with and without the "dynamic" category. A template
 * render shows the values as a template sees them, and direct lookups on the hash show what is
 * omitted or kept as is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Continua.API.Notifications;
using DotLiquid;
using Xunit;

// The converter expands only types whose namespace starts with "Continua" into sub hashes, so the
// test models live in such a namespace.
namespace Continua.PlugInApis.Tests
{
    public enum TestBuildStatus
    {
        Success,
        Failure
    }

    public class TestProjectModel
    {
        public string Name { get; set; }
    }

    public class TestChangesetModel
    {
        public string Comment { get; set; }
    }

    public class TestBuildModel : INotificationModel
    {
        public string Name { get; set; }
        public string Subject { get; set; }
        public NotificationEventType NotificationType { get; set; }
        public PrivateMessageType MessageType { get; set; }
        public string Version { get; set; }
        public TestBuildStatus Status { get; set; }
        public DateTime Completed { get; set; }
        public TestProjectModel Project { get; set; }
        public List<TestChangesetModel> ChangeSets { get; set; }

        /// <summary>
        /// The "dynamic" category is what makes the converter turn this dictionary into a Hash.
        /// Settings has no category and stays a plain Dictionary.
        /// </summary>
        [Category("dynamic")]
        public Dictionary<string, string> Variables { get; set; }

        public Dictionary<string, string> Settings { get; set; }

        /// <summary>
        /// Left null in Model so the test can show that null properties get no key in the hash.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    public class NotificationApiTests
    {
        /// <summary>
        /// Version contains double quotes so the encoder has something to escape. Variables has a
        /// key of a single space so the test can show that blank keys are dropped.
        /// </summary>
        private static TestBuildModel Model()
        {
            return new TestBuildModel
            {
                Name = "BuildGeneric",
                NotificationType = NotificationEventType.BuildSuccess,
                Version = "1.2 \"rc\"",
                Status = TestBuildStatus.Failure,
                Completed = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc),
                Project = new TestProjectModel { Name = "Web" },
                ChangeSets = new List<TestChangesetModel> { new TestChangesetModel { Comment = "one" }, new TestChangesetModel { Comment = "two" } },
                Variables = new Dictionary<string, string> { { "Env", "prod" }, { " ", "blank key" } },
                Settings = new Dictionary<string, string> { { "Key", "value" } }
            };
        }

        [Fact]
        public void ConvertedModelRendersTemplateWithNestedValuesAndEncodedStrings()
        {
            // The second argument is applied to string values. It escapes double quotes, so 1.2
            // "rc" renders as 1.2 \"rc\".
            var hash = NotificationModelConverter.Convert(Model(), v => v.Replace("\"", "\\\""));

            var text = Template.Parse("{{Version}}|{{Project.Name}}|{% for c in ChangeSets %}{{c.Comment}},{% endfor %}|{{Variables.Env}}|{{NotificationType}}|{{Status}}|{{ErrorMessage}}")
                .Render(hash);

            // Enums render by member name, and the absent ErrorMessage renders as nothing after
            // the last bar.
            Assert.Equal("1.2 \\\"rc\\\"|Web|one,two,|prod|BuildSuccess|Failure|", text);
            // The converter stores DateTime values converted to local time, so the expected UTC
            // value is converted the same way.
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), hash["Completed"]);
            Assert.False(hash.ContainsKey("ErrorMessage"));
        }

        [Fact]
        public void OnlyDynamicStringDictionariesBecomeHashesWithoutBlankKeys()
        {
            var hash = NotificationModelConverter.Convert(Model());

            var variables = Assert.IsType<Hash>(hash["Variables"]);
            // Only Env remains, because the single-space key was dropped.
            Assert.Equal(new[] { "Env" }, variables.Keys.ToArray());
            // without the category a string dictionary counts as a value and is kept as it is
            Assert.IsType<Dictionary<string, string>>(hash["Settings"]);
            // A null model converts to null and does not throw.
            Assert.Null(NotificationModelConverter.Convert(null));
        }

        [Fact]
        public void EventTypeDescriptionsGoThereAndBack()
        {
            foreach (NotificationEventType eventType in Enum.GetValues(typeof(NotificationEventType)))
                Assert.Equal(eventType, NotificationEventTypeExtensions.FromDescription(eventType.Description()));

            Assert.Equal("Build Awaiting Stage Promotion", NotificationEventType.BuildAwaitingPromotion.Description());
            // FromDescription matches descriptions, not member names, so "BuildSuccess" gives
            // NotDefined.
            Assert.Equal(NotificationEventType.NotDefined, NotificationEventTypeExtensions.FromDescription("BuildSuccess"));
        }
    }
}
