using System;
using System.Threading.Tasks;
using PluginWebhook;
using PluginZapier;
using VendorCloud;
using Xunit;

namespace BusyLight.Tests
{
    /// <summary>
    /// The status check the Webhook plug-in runs on each poll, against the stand-in service.
    /// </summary>
    public class WebhookStatusTests
    {
        [Fact]
        public async Task ANewActionIsPlayedAndARepeatIsNot()
        {
            using (var service = new StatusLightService())
            {
                // ApiUrl is static, so each test points it at its own service before calling.
                PluginWebhookPlugin.ApiUrl = service.Url;
                service.SendAction("a1", "solidColor", "custom", "ff8800");

                var status = await PluginWebhookPlugin.GetWebhookStatus("a1");
                Assert.True(status.success);
                Assert.True(status.deviceInWebhook);
                Assert.Equal(("solidColor", "custom", "ff8800"), (status.actionType, status.actionData, status.customColor));

                // The same action fetched again is not played, but the device is still reported as
                // in the webhook.
                var repeat = await PluginWebhookPlugin.GetWebhookStatus("a1");
                Assert.False(repeat.success);
                Assert.True(repeat.deviceInWebhook);

                // A new action for the same id is played again, this time without a custom colour.
                service.SendAction("a1", "blink", "police");
                var next = await PluginWebhookPlugin.GetWebhookStatus("a1");
                Assert.True(next.success);
                Assert.Equal("police", next.actionData);
            }
        }

        [Fact]
        public async Task AnActionOlderThanAnHourIsNotPlayed()
        {
            using (var service = new StatusLightService())
            {
                PluginWebhookPlugin.ApiUrl = service.Url;
                // Sixty-one minutes is past the one-hour limit, while 59 minutes is inside it.
                service.SendAction("a2", "solidColor", "red", createdUtc: DateTime.UtcNow.AddMinutes(-61));

                Assert.False((await PluginWebhookPlugin.GetWebhookStatus("a2")).success);

                service.SendAction("a2", "solidColor", "red", createdUtc: DateTime.UtcNow.AddMinutes(-59));
                Assert.True((await PluginWebhookPlugin.GetWebhookStatus("a2")).success);
            }
        }

        [Fact]
        public async Task AnUnknownIdAndAServiceErrorPlayNothing()
        {
            using (var service = new StatusLightService())
            {
                PluginWebhookPlugin.ApiUrl = service.Url;

                var unknown = await PluginWebhookPlugin.GetWebhookStatus("a3");
                Assert.False(unknown.success);
                // An unknown id is reported as false, not null, for deviceInWebhook.
                Assert.False(unknown.deviceInWebhook);

                service.SendAction("a3", "solidColor", "red");
                // With FailureStatus set, the service answers with that HTTP status, and
                // deviceInWebhook is null because the device is neither known nor unknown. Zero
                // means no failure.
                service.FailureStatus = 500;
                var failed = await PluginWebhookPlugin.GetWebhookStatus("a3");
                Assert.False(failed.success);
                Assert.Null(failed.deviceInWebhook);

                // The action that was held back by the error plays once the service is back.
                service.FailureStatus = 0;
                // The failed call did not use up the action.
                Assert.True((await PluginWebhookPlugin.GetWebhookStatus("a3")).success);
            }
        }
    }

    /// <summary>
    /// The same check in the Zapier plug-in, which has its own copy of the code.
    /// </summary>
    public class ZapierStatusTests
    {
        [Fact]
        public async Task ANewActionIsPlayedAndARepeatIsNot()
        {
            using (var service = new StatusLightService())
            {
                PluginZapierPlugin.ApiUrl = service.Url;
                service.SendAction("b1", "pattern", "traffic lights");

                var status = await PluginZapierPlugin.GetZapierStatus("b1");
                Assert.True(status.success);
                Assert.Equal(("pattern", "traffic lights"), (status.actionType, status.actionData));

                Assert.False((await PluginZapierPlugin.GetZapierStatus("b1")).success);
            }
        }

        [Fact]
        public async Task AnActionOlderThanAnHourIsNotPlayed()
        {
            using (var service = new StatusLightService())
            {
                PluginZapierPlugin.ApiUrl = service.Url;
                service.SendAction("b3", "blink", "red", createdUtc: DateTime.UtcNow.AddMinutes(-61));

                Assert.False((await PluginZapierPlugin.GetZapierStatus("b3")).success);
            }
        }

        [Fact]
        public async Task AServiceErrorPlaysNothing()
        {
            using (var service = new StatusLightService())
            {
                PluginZapierPlugin.ApiUrl = service.Url;
                service.SendAction("b2", "solidColor", "green");
                service.FailureStatus = 503;

                var failed = await PluginZapierPlugin.GetZapierStatus("b2");
                Assert.False(failed.success);
                // On a service error, deviceInZapier is null, as in the Webhook code.
                Assert.Null(failed.deviceInZapier);
            }
        }
    }
}
