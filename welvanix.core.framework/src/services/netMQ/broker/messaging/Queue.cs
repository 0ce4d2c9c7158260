using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.status;

namespace welvanix.core.framework.services.netMQ.broker.messaging
{
	/// <summary>
	///     Encapsulates message data and related pending subscribers.
	/// </summary>
	internal sealed class Queue
	{
		private sealed class Subscriber
		{
			public INetMQBrokerClient Client { get; set; }
			public int ClientSubscriberId { get; set; }
		}

		private readonly Guid instanceId = Guid.NewGuid();
		private readonly Dictionary<(long, Subscriber), Subscriber> processingSubscribers = new Dictionary<(long, Subscriber), Subscriber>();
		private readonly Dictionary<(long, Subscriber), MessageData> processingMessages = new Dictionary<(long, Subscriber), MessageData>();
		private readonly Queue<MessageData> waitingMessages = new Queue<MessageData>();
		private readonly Queue<Subscriber> waitingSubscribers = new Queue<Subscriber>();
		private readonly string statisticScope;
		private readonly Worker worker;
		private long totalProcessedMessageCount;
		private long totalQueuedMessageCount;
		private long totalUnknownProcessedMessageCount;
		private bool canBeRemoved;
		private bool exclusivelySubscribed;

		public Queue(string name, int messageTimeToLive, Worker worker, string statisticScope)
		{
			Name = name;
			this.worker = worker;
			this.statisticScope = statisticScope;
			MessageTimeToLive = messageTimeToLive;
		}

		/// <summary>
		///     Name of the queue.
		/// </summary>
		public string Name { get; }

		/// <summary>
		///     Maximum time that a message can stay within the queue unprocessed.
		/// </summary>
		public int MessageTimeToLive { get; }

		/// <summary>
		///     Name of a bound exchange receiving the message after remove.
		/// </summary>
		public string BoundExchangeName { get; set; }

		/// <summary>
		///     Removes the queue if no subscribers are in it, cancelling all its messages.
		/// </summary>
		/// <returns>True if actually removed - not when sheduled for later removal.</returns>
		public bool Remove()
		{
			// Removal only proceeds after RemoveClient, Unsubscribe or an expiry found no
			// subscribers; otherwise the caller gets false and nothing is cancelled.
			if (canBeRemoved)
			{
				// Cancel all messages.
				using (var allMessagesCanceled = new AutoResetEvent(false))
				{
					// Cancelling runs on the worker so the message collections are read by the
					// same thread that changes them; the caller blocks until it is done.
					worker.AddWorkItem(parameters =>
					{
						var allMessages = new List<MessageData>(waitingMessages);
						allMessages.AddRange(processingMessages.Values);

						foreach (var message in allMessages)
						{
							try
							{
								// A failure to notify one sender must not stop the others from
								// being told, so each call is wrapped on its own.
								message.SendingClient.MessageNotDelivered(message.SendingClientMessageId, PublishNotifyCodes.MessageNotDeliveredExchangeOrQueueDoesNotExist);
							}
							catch
							{
								// Just ignore any errors.
							}
						}

						waitingMessages.Clear();
						processingMessages.Clear();

						((AutoResetEvent)parameters[0]).Set();
					}, new object[] { allMessagesCanceled });
					allMessagesCanceled.WaitOne();
				}

				return true;
			}
			return false;
		}

		public QueueStatusData GetStatus(string routingKey)
			=> new QueueStatusData
			{
				Name = Name,
				InstanceId = instanceId,
				RoutingKey = routingKey,
				QueuedMessageCount = waitingMessages.Count,
				ProcessingMessageCount = processingSubscribers.Count,
				TotalQueuedMessageCount = totalQueuedMessageCount,
				TotalProcessedMessageCount = totalProcessedMessageCount,
				TotalSubscriberCount = processingSubscribers.Count + waitingSubscribers.Count,
				WaitingSubscriberCount = waitingSubscribers.Count,
				WaitingSubscriberClientNames = waitingSubscribers.ToArray().Select(s => s.Client.ClientName).ToArray(),
				ProcessingSubscriberCount = processingSubscribers.Count,
				ProcessingSubscriberClientNames = processingSubscribers.Values.ToArray().Select(s => s.Client.ClientName).ToArray()
			};

		/// <summary>
		///     Removes the client from the queue.
		/// </summary>
		/// <param name="client">Client to remove.</param>
		/// <returns>True if the queue can be removed - not only when actually removed - when sheduled for later removal.</returns>
		public bool RemoveClient(INetMQBrokerClient client)
		{
			// The call waits for the worker so the returned removable state reflects this client's
			// removal.
			using (var clientRemoved = new AutoResetEvent(false))
			{
				worker.AddWorkItem(parameters =>
				{
					removeClient((INetMQBrokerClient)parameters[0], (AutoResetEvent)parameters[1]);
				}, new object[] { client, clientRemoved });
				clientRemoved.WaitOne();
			}

			return canBeRemoved;
		}

		private void removeClient(INetMQBrokerClient client, AutoResetEvent clientRemoved)
		{
			// Remove waiting subscribers.
			var waitingRemainingSubscribers = waitingSubscribers.ToList();
			// The queue is rebuilt only when something was removed, keeping the remaining
			// subscribers in their original order.
			if (waitingRemainingSubscribers.RemoveAll(subscriber => subscriber.Client == client) > 0)
			{
				waitingSubscribers.Clear();
				foreach (var waitingRemainingSubscriber in waitingRemainingSubscribers)
					waitingSubscribers.Enqueue(waitingRemainingSubscriber);
			}

			// The keys are copied to an array first because the dictionary is changed inside the
			// loop.
			foreach (var messageId in processingSubscribers.Where(kvp => kvp.Value.Client == client).Select(kvp => kvp.Key).ToArray())
			{
				processingSubscribers.Remove(messageId);

				MessageData cancelledMessage;
				if (processingMessages.TryGetValue(messageId, out cancelledMessage))
				{
					processingMessages.Remove(messageId);
					// The message a leaving subscriber held goes back to waiting rather than being
					// lost, so another subscriber can take it.
					requeueCanceledMessage(cancelledMessage);
				}
			}

			// The flag is only ever set here, never cleared, so once the queue has been empty of
			// subscribers it stays removable until a new subscribe clears it.
			canBeRemoved |= (waitingSubscribers.Count + processingSubscribers.Count == 0);
			clientRemoved.Set();
		}

		/// <summary>
		///     Subscribes a client to the queue.
		/// </summary>
		/// <param name="client">Client subscribing.</param>
		/// <param name="methodCallId">Client method call id.</param>
		/// <param name="clientSubscriberId">Client subscriber id.</param>
		/// <param name="exclusive">True to allow only one subscriber to the queue at the same time.</param>
		public void Subscribe(INetMQBrokerClient client, long methodCallId, int clientSubscriberId, bool exclusive)
		{
			worker.AddWorkItem(parameters =>
			{
				subscribe((INetMQBrokerClient)parameters[0], (long)parameters[1], (int)parameters[2], (bool)parameters[3]);
			}, new object[] { client, methodCallId, clientSubscriberId, exclusive });
		}

		private void subscribe(INetMQBrokerClient client, long methodCallId, int clientSubscriberId, bool exclusive)
		{
			// An exclusive subscription is refused while any subscriber, waiting or processing,
			// exists; a non-exclusive subscribe is refused while an exclusive one exists.
			if ((exclusive || exclusivelySubscribed) && (waitingSubscribers.Count + processingSubscribers.Count) > 0)
			{
				client.QueueNotSubscribed(methodCallId, Name, BrokerErrorCodes.QueueAlreadySubscribed);
				return;
			}

			// A new subscriber revokes any pending removal, so a later Remove call does nothing
			// while this subscriber is present.
			canBeRemoved = false;
			exclusivelySubscribed = exclusive;
			waitingSubscribers.Enqueue(new Subscriber { Client = client, ClientSubscriberId = clientSubscriberId });
			client.QueueSubscribed(methodCallId, Name);

			// Process next pending message in the queue.
			worker.AddWorkItem(processMessage);
		}

		/// <summary>
		///     Unsubscribes a client to the queue.
		/// </summary>
		/// <param name="client">Client unsubscribing.</param>
		/// <param name="methodCallId">Client method call id.</param>
		/// <param name="clientSubscriberId">Client subscriber id.</param>
		public bool Unsubscribe(INetMQBrokerClient client, long methodCallId, int clientSubscriberId)
		{
			using (var clientUnsubscribed = new AutoResetEvent(false))
			{
				worker.AddWorkItem(parameters =>
				{
					unsubscribe((INetMQBrokerClient)parameters[0], (long)parameters[1], (int)parameters[2], (AutoResetEvent)parameters[3]);
				}, new object[] { client, methodCallId, clientSubscriberId, clientUnsubscribed });
				clientUnsubscribed.WaitOne();
			}

			return canBeRemoved;
		}

		private void unsubscribe(INetMQBrokerClient client, long methodCallId, int clientSubscriberId, AutoResetEvent clientUnsubscribed)
		{
			var waitingRemainingSubscribers = waitingSubscribers.ToList();
			// Only the one subscription matching both client and subscriber id is removed; other
			// subscriptions of the same client stay.
			if (waitingRemainingSubscribers.RemoveAll(subscriber => subscriber.Client == client && subscriber.ClientSubscriberId == clientSubscriberId) > 0)
			{
				waitingSubscribers.Clear();
				foreach (var waitingRemainingSubscriber in waitingRemainingSubscribers)
					waitingSubscribers.Enqueue(waitingRemainingSubscriber);
			}
			else
			{
				// i.e. otherwise remove from processing subscribers
				foreach (var messageId in processingSubscribers.Where(kvp => kvp.Value.Client == client && kvp.Value.ClientSubscriberId == clientSubscriberId)
					.Select(kvp => kvp.Key).ToArray())
				{
					processingSubscribers.Remove(messageId);

					MessageData cancelledMessage;
					if (processingMessages.TryGetValue(messageId, out cancelledMessage))
					{
						processingMessages.Remove(messageId);
						requeueCanceledMessage(cancelledMessage);
					}
				}
			}


			canBeRemoved |= (waitingSubscribers.Count + processingSubscribers.Count == 0);
			client.QueueUnsubscribed(methodCallId, Name);
			clientUnsubscribed.Set();
		}

		/// <summary>
		///     Indicates if the queue has any suscribers.
		/// </summary>
		public bool IsReceiverAvailable()
		{
			return (processingSubscribers.Count > 0) || (waitingSubscribers.Count > 0);
		}

		/// <summary>
		///     Puts a new message into the queue.
		/// </summary>
		public void Publish(MessageData message)
		{
			worker.AddWorkItem(parameters =>
			{
				// Counts every published message, including ones that later expire or are
				// cancelled.
				++totalQueuedMessageCount;
				waitingMessages.Enqueue((MessageData)parameters[0]);

				// Process next pending message in the queue
				worker.AddWorkItem(processMessage);
			}, new object[] { message });
		}

		/// <summary>
		///     Ends processing a message.
		/// </summary>
		/// <param name="client">Client of the subscriber that processed the message.</param>
		/// <param name="clientMessageId">Message client id.</param>
		public void EndProcessing(INetMQBrokerClient client, long clientMessageId)
		{
			worker.AddWorkItem(parameters =>
			{
				endProcessing((INetMQBrokerClient)parameters[0], (long)parameters[1]);
			}, new object[] { client, clientMessageId });
		}

		private void endProcessing(INetMQBrokerClient client, long clientMessageId)
		{
			Subscriber subscriber;
			var key = processingSubscribers.Keys.FirstOrDefault(k => k.Item1 == clientMessageId && k.Item2.Client == client);
			// An unknown id is only counted, not treated as an error, so a late or duplicate end
			// for a message that was already requeued or removed changes nothing else.
			if (processingSubscribers.TryGetValue(key, out subscriber) && processingSubscribers.Remove(key))
			{
				processingMessages.Remove(key);

				++totalProcessedMessageCount;
				// The subscriber becomes free again only here, so each subscriber holds at most
				// one message at a time.
				waitingSubscribers.Enqueue(subscriber);

				// Process next pending message in the queue.
				worker.AddWorkItem(processMessage);
			}
			else
				++totalUnknownProcessedMessageCount;
		}

		/// <summary>
		///     Ensure that messages don't stay in the queue too long.
		/// </summary>
		public void CheckMessageTimeouts()
		{
			worker.AddWorkItem(processMessage);
		}

		/// <summary>
		///     Checks for any waiting messages and subscribers and sends the message to the recipient.
		/// </summary>
		private void processMessage(object[] parameters)
		{
			if (waitingMessages.Count > 0)
			{
				// Ensure that messages don't stay in the queue too long.
				var message = waitingMessages.Peek();
				// A message expires once SendTime plus MessageTimeToLive (milliseconds) is earlier
				// than now; with a TTL of 30000 a message sent at 12:00:00 expires after 12:00:30.
				// Only the head is checked, so an expired message behind a fresh one waits until
				// it reaches the front.
				if (message.SendTime.AddMilliseconds(MessageTimeToLive) < DateTime.UtcNow)
				{
					waitingMessages.Dequeue();
					// The sender is told about a timeout only if it asked for that notification.
					if ((message.NotifyFlags & NotifyFlags.Delivered) != 0)
						message.SendingClient.MessageNotDelivered(message.SendingClientMessageId, PublishNotifyCodes.MessageNotDeliveredTimeout);

					// Expiry is a further point at which an unsubscribed queue becomes removable.
					canBeRemoved |= (waitingSubscribers.Count + processingSubscribers.Count == 0);

					// Process next pending message in the queue.
					worker.AddWorkItem(processMessage, null, false);
				}
				else if (waitingSubscribers.Count > 0)
				{
					waitingMessages.Dequeue();
					var subscriber = waitingSubscribers.Dequeue();

					// The message is handed over before it is recorded as processing, so the
					// subscriber is no longer waiting even if this call throws.
					subscriber.Client.MessageProcess(Name, message);

					// Both dictionaries are keyed by the sending client's message id, which
					// EndProcessing later supplies with the subscriber's client, and by the
					// subscriber, as other senders may use the same id.
					processingSubscribers.Add((message.SendingClientMessageId, subscriber), subscriber);
					processingMessages.Add((message.SendingClientMessageId, subscriber), message);

					// Process next pending message in the queue.
					worker.AddWorkItem(processMessage, null, false);
				}
			}
		}

		private void requeueCanceledMessage(MessageData message)
		{
			// Queue original message back into the right place.
			var requeuedMessages = waitingMessages.ToList();
			requeuedMessages.Add(message);
			// Requeued messages are put back by send time so a cancelled message keeps its place
			// ahead of newer ones and is the next to be checked for expiry.
			requeuedMessages.Sort((m1, m2) => m1.SendTime.CompareTo(m2.SendTime));

			waitingMessages.Clear();
			foreach (var requeuedMessage in requeuedMessages)
				waitingMessages.Enqueue(requeuedMessage);

			// Process next pending message in the queue.
			worker.AddWorkItem(processMessage);
		}
	}
}
