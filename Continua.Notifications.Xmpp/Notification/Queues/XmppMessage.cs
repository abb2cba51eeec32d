/*
 * Pairs a message text with the target it is addressed to.
 */
namespace Continua.Notification.Queues
{
	public class XmppMessage
	{
		public XmppMessage(string target, string message)
		{
			Target = target;
			Message = message;
		}

		public string Target { get; set; }
		public string Message { get; set; }
	}
}
