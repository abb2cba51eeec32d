using System.Threading.Tasks;

// Stand-in for the host's insights client (an outside alert-statistics service): it sends
// nothing anywhere.
namespace QuaveBex.insights
{
    public class InsightsClient
    {
        public static InsightsClient Instance { get; } = new InsightsClient();

        public Task CollectAlert(string source, string alert)
        {
            return Task.CompletedTask;
        }
    }
}
