/*
 * The client side of the broker: callbacks that report how a request ended. Most requests have a
 * pair, a success callback and a Not variant carrying an int reason. Both carry the request's
 * methodCallId so the client can match the outcome to its call. Message traffic uses a
 * clientMessageId or a queue name instead. The properties give the tenant, name and user id the
 * broker sees for this client.
 */
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.messaging;
using System;

namespace welvanix.core.framework.services.netMQ.broker.interfaces
{
	public interface INetMQBrokerClient : IDisposable
	{
		#region properties
		/// <summary>
		/// The tenant this client works in, as the broker reads it.
		/// </summary>
		string Tenant { get; }
		string ClientName { get; }
		/// <summary>
		/// The user id from ConnectionEstablished belongs here, the same int that the user
		/// callbacks and requests use.
		/// </summary>
		int UserId { get; }
		/// <summary>
		/// Tells the broker whether this client takes part in keep-alive checking.
		/// </summary>
		bool NeedsKeepAliveCheck { get; }
		#endregion

		#region methods
		void UserCreated(long methodCallId, string userName);
		void UserNotCreated(long methodCallId, string userName, int reason);
		void UserChanged(long methodCallId, int userId);
		void UserNotChanged(long methodCallId, int userId, int reason);
		void UserPasswordChanged(long methodCallId, int userId);
		void UserPasswordNotChanged(long methodCallId, int userId, int reason);
		void UserDeleted(long methodCallId, int userId);
		void UserNotDeleted(long methodCallId, int userId, int reason);
		/// <summary>
		/// Also carries the user's data as UserData, while INetMQBroker.UserRead returns the same
		/// type directly.
		/// </summary>
		void UserRead(long methodCallId, int userId, UserData user);
		void UserNotRead(long methodCallId, int userId, int reason);
		void UserPermissionsRead(long methodCallId, int userId, PermissionData[] permissions);
		void UserPermissionsNotRead(long methodCallId, int userId, int reason);
		void UsersRead(long methodCallId, UserData[] users);
		void UsersNotRead(long methodCallId, int reason);
		void TenantCreated(long methodCallId, string tenantName);
		void TenantNotCreated(long methodCallId, string tenantName, int reason);
		void TenantDeleted(long methodCallId, string tenantName);
		void TenantNotDeleted(long methodCallId, string tenantName, int reason);
		void TenantsRead(long methodCallId, string[] tenantNames);
		void TenantsNotRead(long methodCallId, int reason);
		void TenantPermissionsRead(long methodCallId, string tenantName, PermissionData[] permissions);
		void TenantPermissionsNotRead(long methodCallId, string tenantName, int reason);
		void TenantPermissionAdded(long methodCallId, string tenantName);
		void TenantPermissionNotAdded(long methodCallId, string tenantName, int reason);
		void TenantPermissionDeleted(long methodCallId, string tenantName);
		void TenantPermissionNotDeleted(long methodCallId, string tenantName, int reason);
		/// <summary>
		/// Returns the user id and the long access mask for the connection. This mask type matches
		/// the accessMask passed to TenantPermissionAdd and TenantPermissionDelete.
		/// </summary>
		void ConnectionEstablished(long methodCallId, int userId, long accessMask);
		void ConnectionRejected(long methodCallId, int reason);
		void ConnectionKeptAlive(long methodCallId);
		void ConnectionNotKeptAlive(long methodCallId, int reason);
		/// <summary>
		/// There is no Not variant. A close is reported with a reason code only.
		/// </summary>
		void ConnectionClosed(long methodCallId, int reason);
		void ExchangeCreated(long methodCallId, string exchangeName);
		void ExchangeNotCreated(long methodCallId, string exchangeName, int reason);
		void ExchangeDeleted(long methodCallId, string exchangeName);
		void ExchangeNotDeleted(long methodCallId, string exchangeName, int reason);
		void QueueCreated(long methodCallId, string queueName);
		void QueueNotCreated(long methodCallId, string queueName, int reason);
		/// <summary>
		/// The subscribe and unsubscribe callbacks carry only the queue name, not the
		/// clientSubscriberId given in the request. The methodCallId is what tells one
		/// subscription's reply from another's.
		/// </summary>
		void QueueSubscribed(long methodCallId, string queueName);
		void QueueNotSubscribed(long methodCallId, string queueName, int reason);
		void QueueUnsubscribed(long methodCallId, string queueName);
		void QueueNotUnsubscribed(long methodCallId, string queueName, int reason);
		void QueueDeleted(long methodCallId, string queueName);
		void QueueNotDeleted(long methodCallId, string queueName, int reason);
		/// <summary>
		/// Bind results name both the exchange and the queue, because a queue can be bound to more
		/// than one exchange.
		/// </summary>
		void QueueBound(long methodCallId, string exchangeName, string queueName);
		void QueueNotBound(long methodCallId, string exchangeName, string queueName, int reason);
		void QueueUnbound(long methodCallId, string exchangeName, string queueName);
		void QueueNotUnbound(long methodCallId, string exchangeName, string queueName, int reason);
		/// <summary>
		/// Both availability callbacks take a reason. A positive answer still carries a code,
		/// unlike the other success callbacks.
		/// </summary>
		void ReceiverIsAvailable(long methodCallId, int reason);
		void ReceiverIsNotAvailable(long methodCallId, int reason);
		/// <summary>
		/// Keyed by clientMessageId rather than methodCallId, so the client matches delivery to the
		/// message it published. queueReceiverCount reports how many receivers the message reached.
		/// </summary>
		void MessageDelivered(long clientMessageId, int queueReceiverCount);
		void MessageNotDelivered(long clientMessageId, int reason);
		/// <summary>
		/// The broker pushes a message to a subscriber here. It has no id argument, and the
		/// message's own data identifies it.
		/// </summary>
		void MessageProcess(string queueName, MessageData message);
		/// <summary>
		/// error is a string, not an int reason. It passes on a processing result alongside the
		/// receiver count.
		/// </summary>
		void MessageProcessed(long clientMessageId, int queueReceiverCount, string error);
		/// <summary>
		/// Statistics come back as an array of IntervalCounterData, one entry per interval counter.
		/// </summary>
		void TenantStatisticRead(long methodCallId, string tenantName, IntervalCounterData[] intervalCounters);
		void TenantStatisticNotRead(long methodCallId, string tenantName, int reason);
		void QueueStatisticRead(long methodCallId, string tenantName, string queueName, IntervalCounterData[] intervalCounters);
		void QueueStatisticNotRead(long methodCallId, string tenantName, string queueName, int reason);
		#endregion
	}
}
