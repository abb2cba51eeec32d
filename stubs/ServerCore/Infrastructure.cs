// Stand-in for the server core: the scheduler and the message broker that the server application starts. Nothing
// in this stand-in schedules jobs or sends messages yet: both only follow the application's start and stop.
namespace Continua.Shared.Application.Services
{
	public interface IApplicationScheduler
	{
		void Start();

		void Stop();
	}

	public class ApplicationScheduler : IApplicationScheduler
	{
		public void Start()
		{
		}

		public void Stop()
		{
		}
	}
}

namespace Continua.Shared.Messaging
{
	public interface IMessageBroker
	{
		void Start();

		void Stop();
	}

	public class MessageBroker : IMessageBroker
	{
		public void Start()
		{
		}

		public void Stop()
		{
		}
	}
}
