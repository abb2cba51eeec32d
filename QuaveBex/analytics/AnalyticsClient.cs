// Stand-in for the host's analytics client (an outside usage-statistics service): it keeps the
// calls the plug-ins make and sends nothing anywhere.
namespace QuaveBex.analytics
{
    public class AnalyticsClient
    {
        public static AnalyticsClient Instance { get; } = new AnalyticsClient();

        public void FireAndForgetSendEvent(string path, string eventName, object properties = null)
        {
        }
    }
}
