/*
 * Holds a webhook status reply's values as plain public fields.
 */
namespace PluginWebhook
{
    public class WebhookStatusResponse
    {
        public bool success;
        public bool? deviceInWebhook;
        public string actionType;
        public string actionData;
        public string customColor;
    }

}
