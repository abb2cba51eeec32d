// Stand-in for the server core: the scheduler and the message broker that the server application starts. Nothing
// in this stand-in schedules jobs: the scheduler only follows the application's start and stop. The broker hands the
// events the services publish (a build's state, a user, group or role saved) to its subscribers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Continua.API.Notifications;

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

		/// <summary>
		/// Queues the event for the subscribers.
		/// </summary>
		void Publish(INotificationModel notification);

		/// <summary>
		/// The handler is given each event published, in turn and in the order they were published.
		/// </summary>
		void Subscribe(Action<INotificationModel> handler);
	}

	/// <summary>
	/// Hands the events on from a thread of its own, so that a service that publishes one does not wait for its
	/// subscribers (a notification sent by mail, say). Events published before the start wait for it.
	/// </summary>
	public class MessageBroker : IMessageBroker
	{
		private readonly BlockingCollection<INotificationModel> _queue = new BlockingCollection<INotificationModel>();
		private readonly List<Action<INotificationModel>> _handlers = new List<Action<INotificationModel>>();

		public void Start()
		{
			new Thread(Deliver) { IsBackground = true, Name = "Message broker" }.Start();
		}

		public void Stop()
		{
			_queue.CompleteAdding();
		}

		public void Publish(INotificationModel notification)
		{
			if (!_queue.IsAddingCompleted)
			{
				_queue.Add(notification);
			}
		}

		public void Subscribe(Action<INotificationModel> handler)
		{
			lock (_handlers)
			{
				_handlers.Add(handler);
			}
		}

		private void Deliver()
		{
			foreach (var notification in _queue.GetConsumingEnumerable())
			{
				Action<INotificationModel>[] handlers;
				lock (_handlers)
				{
					handlers = _handlers.ToArray();
				}
				foreach (var handler in handlers)
				{
					handler(notification);
				}
			}
		}
	}
}
