/*
 * Operations a broker offers within a tenant: connections, exchanges, queues, bindings,
 * subscriptions, messages, permissions and statistics. The calling client is always the first
 * argument. Most calls also take a methodCallId that returns in the client's matching callback.
 * ConnectionClean and MessageFinished take no methodCallId, so they have no correlated reply.
 */
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.messaging;
using System;

namespace welvanix.core.framework.services.netMQ.broker.interfaces
{
	public interface ITenantBroker : IDisposable
    {
        #region methods
        void UserDelete(INetMQBrokerClient client, long methodCallId, int userId);
		PermissionData[] UserPermissionsRead(INetMQBrokerClient client, long methodCallId, int userId);
		IntervalCounterData[] TenantStatisticRead(INetMQBrokerClient client, long methodCallId, string tenantName);
		IntervalCounterData[] QueueStatisticRead(INetMQBrokerClient client, long methodCallId, string tenantName, string queueName);
        PermissionData[] TenantPermissionsRead(INetMQBrokerClient client, long methodCallId, string tenantName);
		/// <summary>
		/// accessMask is a long, the same type ConnectionEstablished hands back, so the permissions
		/// added here line up with the mask a connection receives.
		/// </summary>
		void TenantPermissionAdd(INetMQBrokerClient client, long methodCallId, string tenantName, int userId, long accessMask);
		void TenantPermissionDelete(INetMQBrokerClient client, long methodCallId, string tenantName, int userId, long accessMask);
		void ConnectionEstablish(INetMQBrokerClient client, long methodCallId, string tenantName, string userName, string password);
		void ConnectionClose(INetMQBrokerClient client, long methodCallId);
		/// <summary>
		/// Takes no methodCallId, unlike ConnectionClose, so no reply can be matched to it.
		/// </summary>
		void ConnectionClean(INetMQBrokerClient client);
		void ConnectionKeepAlive(INetMQBrokerClient client, long methodCallId);
		void ExchangeCreate(INetMQBrokerClient client, long methodCallId, string exchangeName, bool autoDelete);
		void ExchangeDelete(INetMQBrokerClient client, long methodCallId, string exchangeName);
		void QueueCreate(INetMQBrokerClient client, long methodCallId, string queueName, int messageTimeToLive);
		void QueueDelete(INetMQBrokerClient client, long methodCallId, string queueName);
		/// <summary>
		/// keys is an array, so a single call binds the queue under several keys. QueueUnbind takes
		/// the same shape.
		/// </summary>
		void QueueBind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName, string[] keys);
		void QueueUnbind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName, string[] keys);
		/// <summary>
		/// clientSubscriberId is given again to QueueUnsubscribe to name the same subscription.
		/// </summary>
		void QueueSubscribe(INetMQBrokerClient client, long methodCallId, string queueName, int clientSubscriberId, bool exclusive);
		void QueueUnsubscribe(INetMQBrokerClient client, long methodCallId, string queueName, int clientSubscriberId);
        /// <summary>
        /// exchangeOrQueueName takes either kind of name. The key selects among bindings.
        /// </summary>
        void QueueHasConsumer(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName, string key);
        /// <summary>
        /// The target may be an exchange or a queue, as in QueueHasConsumer.
        /// </summary>
        void MessagePublish(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName, MessageData message);
		/// <summary>
		/// clientMessageId is the same id the client sees in MessageDelivered and MessageProcessed.
		/// </summary>
		void MessageFinished(INetMQBrokerClient client, string queueName, long clientMessageId);
		#endregion
	}
}
