/*
 * Hosts one tenant of a message broker. It holds the tenant's permission list, client connections,
 * exchanges and queues, and carries out client requests against them. Almost every public method
 * packs its arguments into an object array and queues a work item on the tenant's Worker; the
 * lambda casts them back and calls the matching lower-case private method, which checks connection
 * and rights and answers through callbacks on INetMQBrokerClient rather than return values.
 * UserDelete and GetStatus block the caller on an AutoResetEvent until their item has run, while
 * ConnectionKeepAlive and UserPermissionsRead run on the caller's thread. Two timers started in
 * the constructor queue periodic checks for dead connections and expired messages, and Dispose
 * stops them before disposing the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.messaging;
using welvanix.core.framework.services.netMQ.broker.status;
using System.Linq;
using System.Threading;
using System.Timers;
using Exchange = welvanix.core.framework.services.netMQ.broker.messaging.Exchange;
using Thread = System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace welvanix.core.framework.services.netMQ.broker
{
    public sealed class TenantBroker : ITenantBroker
    {
        /// <summary>
        /// Fires every 6000 ms and queues checkConnectionTimeouts. Combined with the 60 second
        /// lease set per connection, a silent client is found dead roughly 60 to 66 seconds after
        /// its last keep-alive.
        /// </summary>
        private readonly Timer keepAliveTimer;
        /// <summary>
        /// Fires every 50 ms and queues checkMessageTimeouts, so expiry is noticed up to about 50
        /// ms late, plus any time the item waits in the worker.
        /// </summary>
        private readonly Timer messageTimeoutTimer;
        private readonly string name;
        private readonly INetMQDiagnostic netMQDiagnostic;
        private readonly BrokerPerformanceCounter performanceCounter;
        private readonly IUserManagement userManagement;
        /// <summary>
        /// Built in the constructor from the tenant name and the supplied thread factory. Every
        /// private handler below is run from a work item added to it, and each new Exchange, Queue
        /// and Connection receives this same instance.
        /// </summary>
        private readonly Worker worker;

        /// <summary>
        /// Keyed by client instance. An entry exists only after a successful connectionEstablish,
        /// and its Connection carries the keep-alive deadline. Most handlers treat a client missing
        /// from here as not connected and reply NotConnected.
        /// </summary>
        private readonly IDictionary<INetMQBrokerClient, Connection> connections =
            new ConcurrentDictionary<INetMQBrokerClient, Connection>();

        /// <summary>
        /// Holds exchange names that one RemoveUnusedExchangesAndQueues pass found removable. A
        /// name is dropped from exchanges only on a later pass that finds it removable again.
        /// </summary>
        private readonly HashSet<string> exchangeNameRemoveCandidates = new HashSet<string>();
        /// <summary>
        /// Keyed with OrdinalIgnoreCase, so creating "Orders" and then "orders" refers to one
        /// exchange. The queue map below uses the same comparer.
        /// </summary>
        private readonly IDictionary<string, Exchange> exchanges = new Dictionary<string, Exchange>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores every grant of this tenant as (user, mask) entries. One user may own several
        /// entries, and connectionEstablish ORs their masks together. The list starts with the
        /// admin entry added in the constructor.
        /// </summary>
        private readonly List<PermissionData> permissions = new List<PermissionData>();
        private readonly HashSet<string> queueNameRemoveCandidates = new HashSet<string>();
        private readonly IDictionary<string, Queue> queues = new Dictionary<string, Queue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the initial admin is registered here. Exchanges, queues and connections all start
        /// empty and are filled by later requests.
        /// </summary>
        public TenantBroker(string name, int initialTenantAdminUserId, IUserManagement userManagement,
            BrokerPerformanceCounter performanceCounter,
            INetMQDiagnostic netMQDiagnostic, Func<Action, string, Thread> threadCreator)
        {
            this.name = name;
            this.userManagement = userManagement;
            this.performanceCounter = performanceCounter;
            this.netMQDiagnostic = netMQDiagnostic;
            worker = new Worker(ThreadPriority.Normal, this.name, threadCreator);
            // This entry lets the first user connect and grant further rights.
            // tenantPermissionDelete refuses to remove the last entry that carries the full
            // AdministrateTenant bits.
            permissions.Add(new PermissionData
            {
                TenantName = this.name,
                UserId = initialTenantAdminUserId,
                AccessMask = AccessMasks.AdministrateTenant
            });

            // Initialize connection keep alives
            keepAliveTimer = new Timer(6000) {AutoReset = true};
            // Elapsed is raised on a thread pool thread, so the check is handed to the worker and
            // runs as an item beside the request handlers instead of running here.
            keepAliveTimer.Elapsed += (source, args) =>
            {
                worker.AddWorkItem(checkConnectionTimeouts, null, true);
            };
            keepAliveTimer.Start();

            messageTimeoutTimer = new Timer(50) {AutoReset = true};
            messageTimeoutTimer.Elapsed += (source, args) =>
            {
                worker.AddWorkItem(checkMessageTimeouts, null, true);
            };
            messageTimeoutTimer.Start();
        }

        /// <summary>
        /// Stops both timers first so that no new check items are queued while the worker is being
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            messageTimeoutTimer.Stop();
            keepAliveTimer.Stop();
            messageTimeoutTimer.Dispose();
            keepAliveTimer.Dispose();

            worker.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until the worker has run userDelete and set the event. The
        /// using block disposes the event only after WaitOne returns, so the work item never sets a
        /// disposed handle.
        /// </summary>
        public void UserDelete(INetMQBrokerClient client, long methodCallId, int userId)
        {
            using (var waitForPermissionRemoved = new AutoResetEvent(false))
            {
                worker.AddWorkItem(parameters => { userDelete((int) parameters[0], (AutoResetEvent) parameters[1]); },
                    new object[] {userId, waitForPermissionRemoved}, true);

                waitForPermissionRemoved.WaitOne();
            }
        }

        public PermissionData[] UserPermissionsRead(INetMQBrokerClient client, long methodCallId, int userId)
        {
            // Filters a snapshot array of the list on the caller's thread. A user without entries
            // gets an empty array.
            return permissions.ToArray().Where(permission => permission.UserId == userId).ToArray();
        }

        public IntervalCounterData[] TenantStatisticRead(INetMQBrokerClient client, long methodCallId,
            string tenantName)
        {
            return null;
        }

        public IntervalCounterData[] QueueStatisticRead(INetMQBrokerClient client, long methodCallId, string tenantName,
            string queueName)
        {
            return null;
        }

        /// <summary>
        /// When the tenant name does not match, the client, if any, is told TenantNotExist and an
        /// exception is still thrown to the caller. Otherwise the same snapshot is returned to the
        /// caller and also sent to the client from a work item.
        /// </summary>
        public PermissionData[] TenantPermissionsRead(INetMQBrokerClient client, long methodCallId, string tenantName)
        {
            if (!name.Equals(tenantName))
            {
                if (client != null)
                    client.TenantPermissionsNotRead(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
                throw new Exception("Wrong tenant name");
            }

            // Copying before queuing means the caller and the callback see identical entries, even
            // if later work items change the list.
            var permissions = this.permissions.ToArray();

            worker.AddWorkItem(
                parameters =>
                {
                    ((INetMQBrokerClient) parameters[0])?.TenantPermissionsRead((long) parameters[1], name,
                        (PermissionData[]) parameters[2]);
                },
                new object[] {client, methodCallId, permissions},
                true);

            return permissions;
        }

        /// <summary>
        /// Only the tenant name is checked here. The rights check and the actual add run later in
        /// tenantPermissionAdd on the worker, so a name mismatch is the only reply sent
        /// synchronously.
        /// </summary>
        public void TenantPermissionAdd(INetMQBrokerClient client, long methodCallId, string tenantName, int userId,
            long accessMask)
        {
            if (!name.Equals(tenantName))
            {
                if (client != null)
                    client.TenantPermissionNotAdded(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
                return;
            }

            worker.AddWorkItem(
                parameters =>
                {
                    tenantPermissionAdd((INetMQBrokerClient) parameters[0], (long) parameters[1], (int) parameters[2],
                        (long) parameters[3]);
                },
                new object[] {client, methodCallId, userId, accessMask},
                true);
        }

        /// <summary>
        /// As with TenantPermissionAdd, only the tenant name is checked synchronously. The admin
        /// and last-admin checks happen in tenantPermissionDelete.
        /// </summary>
        public void TenantPermissionDelete(INetMQBrokerClient client, long methodCallId, string tenantName, int userId,
            long accessMask)
        {
            if (!name.Equals(tenantName))
            {
                if (client != null)
                    client.TenantPermissionNotDeleted(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
                return;
            }

            worker.AddWorkItem(
                parameters =>
                {
                    tenantPermissionDelete((INetMQBrokerClient) parameters[0], (long) parameters[1], (int) parameters[2],
                        (long) parameters[3]);
                },
                new object[] {client, methodCallId, userId, accessMask},
                true);
        }

        /// <summary>
        /// tenantName is not put into the work item. The worker authenticates with userName and
        /// password and always works on this tenant.
        /// </summary>
        public void ConnectionEstablish(INetMQBrokerClient client, long methodCallId, string tenantName,
            string userName,
            string password)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    connectionEstablish((INetMQBrokerClient) parameters[0], (long) parameters[1],
                        (string) parameters[2], (string) parameters[3]);
                },
                new object[] {client, methodCallId, userName, password},
                true);
        }

        public void ConnectionClose(INetMQBrokerClient client, long methodCallId)
        {
            worker.AddWorkItem(
                parameters => { connectionClose((INetMQBrokerClient) parameters[0], (long) parameters[1]); },
                new object[] {client, methodCallId},
                true);
        }

        /// <summary>
        /// Drops the client's queues without ending its connection. connectionClose runs the same
        /// cleaning before it removes the connection.
        /// </summary>
        public void ConnectionClean(INetMQBrokerClient client)
        {
            worker.AddWorkItem(
                parameters => { connectionClean((INetMQBrokerClient) parameters[0]); },
                new object[] {client},
                true);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, unlike the other requests, so the lease is
        /// renewed without waiting behind queued work items.
        /// </summary>
        public void ConnectionKeepAlive(INetMQBrokerClient client, long methodCallId)
        {
            connectionKeepAlive(client, methodCallId);
        }

        public void ExchangeCreate(INetMQBrokerClient client, long methodCallId, string exchangeName, bool autoDelete)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    exchangeCreate((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (bool) parameters[3]);
                },
                new object[] {client, methodCallId, exchangeName, autoDelete},
                true);
        }

        public void ExchangeDelete(INetMQBrokerClient client, long methodCallId, string exchangeName)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    exchangeDelete((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2]);
                },
                new object[] {client, methodCallId, exchangeName},
                true);
        }

        public void QueueCreate(INetMQBrokerClient client, long methodCallId, string queueName, int messageTimeToLive)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueCreate((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (int) parameters[3]);
                },
                new object[] {client, methodCallId, queueName, messageTimeToLive},
                true);
        }

        public void QueueDelete(INetMQBrokerClient client, long methodCallId, string queueName)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueDelete((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2]);
                },
                new object[] {client, methodCallId, queueName},
                true);
        }

        public void QueueBind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName,
            string[] keys)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueBind((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (string) parameters[3],
                        (string[]) parameters[4]);
                },
                new object[] {client, methodCallId, exchangeName, queueName, keys},
                true);
        }

        public void QueueUnbind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName,
            string[] keys)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueUnbind((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (string) parameters[3],
                        (string[]) parameters[4]);
                },
                new object[] {client, methodCallId, exchangeName, queueName, keys},
                true);
        }

        // exclusive: true means reading every incoming message from the queue, needed for request answer, or other, where only one client is interested in messages from the queue
        // exclusive: false means sharing the incoming messages from one queue between more than one receiver, this way, increasing queue message throughput
        public void QueueSubscribe(INetMQBrokerClient client, long methodCallId, string queueName,
            int clientSubscriberId, bool exclusive)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueSubscribe((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (int) parameters[3], (bool) parameters[4]);
                },
                new object[] {client, methodCallId, queueName, clientSubscriberId, exclusive},
                true);
        }

        // Every Subscribe gets a new Subscriber id, defined by the client subscribing. The id has to be unique for a client.
        // If id is 0, every subscriber of the client will be unsubscribed from the queue.
        public void QueueUnsubscribe(INetMQBrokerClient client, long methodCallId, string queueName,
            int clientSubscriberId)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    queueUnsubscribe((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (int) parameters[3]);
                },
                new object[] {client, methodCallId, queueName, clientSubscriberId},
                true);
        }

        /// <summary>
        /// Answered by receiverIsAvailable, which accepts either an exchange name with a routing
        /// key or a queue name.
        /// </summary>
        public void QueueHasConsumer(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName,
            string key)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    receiverIsAvailable((INetMQBrokerClient) parameters[0], (long) parameters[1], (string) parameters[2],
                        (string) parameters[3]);
                },
                new object[] {client, methodCallId, exchangeOrQueueName, key},
                true);
        }

        /// <summary>
        /// methodCallId is not put into the work item. Replies about the message use
        /// message.SendingClientMessageId instead.
        /// </summary>
        public void MessagePublish(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName,
            MessageData message)
        {
            worker.AddWorkItem(
                parameters =>
                {
                    messagePublish((INetMQBrokerClient) parameters[0], (string) parameters[1],
                        (MessageData) parameters[2]);
                },
                new object[] {client, exchangeOrQueueName, message},
                true);
        }

        /// <summary>
        /// No connection or rights check happens on this path; messageFinished only needs the named
        /// queue to exist.
        /// </summary>
        public void MessageFinished(INetMQBrokerClient client, string queueName, long clientMessageId)
        {
            worker.AddWorkItem(
                parameters => { messageFinished((INetMQBrokerClient) parameters[0], (string) parameters[1], (long) parameters[2]); },
                new object[] {client, queueName, clientMessageId},
                true);
        }

        /// <summary>
        /// Builds the status on the worker and blocks until the item signals. result is assigned
        /// inside the lambda and read only after WaitOne, so the caller sees the fully filled
        /// object. Only worker status, connection count and exchange statuses are included.
        /// </summary>
        public TenantStatusData GetStatus()
        {
            using (var finishedEvent = new AutoResetEvent(false))
            {
                TenantStatusData result = null;
                worker.AddWorkItem(
                    parameters =>
                    {
                        result = new TenantStatusData
                        {
                            WorkerStatus = worker.GetStatus(),
                            ConnectedClientCount = connections.Count
                        };

                        foreach (var kvp in exchanges.ToArray())
                        {
                            result.Exchanges[kvp.Key] = kvp.Value.GetStatus();
                        }

                        finishedEvent.Set();
                    },
                    new object[0],
                    true);
                finishedEvent.WaitOne();

                return result;
            }
        }

        /// <summary>
        /// Needs two calls before anything is removed. The first call that finds a queue or
        /// exchange removable only records its name, and a later call that still finds it removable
        /// deletes it. Example: queue A is idle at call 1 and is added to
        /// queueNameRemoveCandidates; at call 2 Add returns false, so A is removed and its name is
        /// cleared.
        /// </summary>
        public void RemoveUnusedExchangesAndQueues()
        {
            worker.AddWorkItem(
                parameters =>
                {
                    // Remove unused queues
                    var tmpQueues = queues.ToArray();
                    foreach (var kvp in tmpQueues)
                    {
                        // Queue.Remove() is the test for being unused. A queue in use keeps any
                        // candidate mark it already had, so if it later becomes unused again it is
                        // removed on the first pass that sees this.
                        if (!kvp.Value.Remove()) continue;

                        if (!queueNameRemoveCandidates.Add(kvp.Key))
                        {
                            netMQDiagnostic?.LogDebug($"Remove unused queue {kvp.Key}");
                            queues.Remove(kvp.Key);
                            queueNameRemoveCandidates.Remove(kvp.Key);
                        }
                    }

                    // Remove unused exchanges
                    var tmpExchanges = exchanges.ToArray();
                    foreach (var kvp in tmpExchanges)
                    {
                        // Each exchange first drops its own references to unused queues, which can
                        // make CanBeRemoved true on this same pass.
                        kvp.Value.RemoveUnusedQueues();

                        if (kvp.Value.CanBeRemoved)
                        {
                            if (!exchangeNameRemoveCandidates.Add(kvp.Key))
                            {
                                netMQDiagnostic?.LogDebug($"Remove unused exchange {kvp.Key}");
                                exchanges.Remove(kvp.Key);
                                exchangeNameRemoveCandidates.Remove(kvp.Key);
                            }
                        }
                    }
                },
                new object[0],
                true);
        }

        /// <summary>
        /// Removes every entry of the user, admin entries included, without the last-admin guard
        /// used by tenantPermissionDelete. The event is set afterwards, so UserDelete returns only
        /// once the list has been updated.
        /// </summary>
        private void userDelete(int userId, AutoResetEvent waitForPermissionRemoved)
        {
            permissions.RemoveAll(permission => permission.UserId == userId);
            waitForPermissionRemoved.Set();
        }

        /// <summary>
        /// The caller must hold all bits of AdministrateTenant within a single entry. Adding a
        /// (user, mask) pair that already exists appends another entry rather than merging the two.
        /// </summary>
        private void tenantPermissionAdd(INetMQBrokerClient client, long methodCallId, int userId, long accessMask)
        {
            if (!permissions.Any(p =>
                    p.UserId == client.UserId && (p.AccessMask & AccessMasks.AdministrateTenant) ==
                    AccessMasks.AdministrateTenant))
            {
                client?.TenantPermissionNotAdded(methodCallId, name, BrokerErrorCodes.AccessDenied);
                return;
            }

            permissions.Add(new PermissionData
            {
                TenantName = name,
                UserId = userId,
                AccessMask = accessMask
            });

            client?.TenantPermissionAdded(methodCallId, name);
        }

        /// <summary>
        /// Deletes by exact (userId, accessMask) match, so the mask must equal the stored one:
        /// deleting (5, X) leaves an entry (5, Y) untouched.
        /// </summary>
        private void tenantPermissionDelete(INetMQBrokerClient client, long methodCallId, int userId, long accessMask)
        {
            if (!permissions.Any(p =>
                    p.UserId == client.UserId && (p.AccessMask & AccessMasks.AdministrateTenant) ==
                    AccessMasks.AdministrateTenant))
            {
                client?.TenantPermissionNotDeleted(methodCallId, name, BrokerErrorCodes.AccessDenied);
                return;
            }

            // never delete last admin right
            if (permissions.Count(p =>
                    (p.UserId != userId || p.AccessMask != accessMask) &&
                    (p.AccessMask & AccessMasks.AdministrateTenant) == AccessMasks.AdministrateTenant) == 0)
            {
                // Counts admin entries other than the pair being deleted. With a single entry (7,
                // AdministrateTenant), deleting that pair leaves a count of 0 and is refused.
                // Deleting (7, Publish) counts the admin entry as 1 and proceeds.
                client?.TenantPermissionNotDeleted(methodCallId, name, BrokerErrorCodes.CanNotRemoveLastTenantAdmin);
                return;
            }

            // RemoveAll removes nothing when no entry matches, and the client is still sent
            // TenantPermissionDeleted.
            permissions.RemoveAll(p => p.UserId == userId && p.AccessMask == accessMask);
            client?.TenantPermissionDeleted(methodCallId, name);
        }

        /// <summary>
        /// A negative id from GetUserId means authentication failed. The rights sent in
        /// ConnectionEstablished are the OR of all the user's entries: masks 0b0010 and 0b0100
        /// combine into 0b0110. A total of 0 means no rights and rejects the connection.
        /// </summary>
        private void connectionEstablish(INetMQBrokerClient client, long methodCallId, string userName,
            string password)
        {
            var userId = userManagement.GetUserId(userName, password);
            if (userId < 0)
            {
                client.ConnectionRejected(methodCallId, BrokerErrorCodes.UserOrPasswordWrong);
                netMQDiagnostic?.LogError(
                    $"Connection from client {client.ClientName} to tenant {name} with user {userName} failed: UserOrPasswordWrong");
                return;
            }

            long accessMask = 0;
            foreach (var permission in permissions)
            {
                if (permission.UserId == userId) accessMask |= permission.AccessMask;
            }

            if (accessMask == 0)
            {
                client.ConnectionRejected(methodCallId, BrokerErrorCodes.AccessDenied);
                netMQDiagnostic?.LogError(
                    $"Connection from client {client.ClientName} to tenant {name} with user {userName} failed: AccessDenied");
                return;
            }

            // Indexer assignment means a client that connects again replaces its earlier
            // Connection and gets a fresh 60 second deadline, while the connection counter is
            // incremented again.
            connections[client] = new Connection(client, DateTime.UtcNow.AddSeconds(60), worker);
            client.ConnectionEstablished(methodCallId, userId, accessMask);
            performanceCounter.AddConnection();
            netMQDiagnostic?.LogDebug(
                $"Connection from client {client.ClientName} to tenant {name} with user {userName} established.");
        }

        /// <summary>
        /// Replies NotConnected when the client was not in connections, and Success when it was
        /// removed; in both cases the client is disposed. The finally block ensures removal and
        /// disposal happen even if connectionClean throws.
        /// </summary>
        private void connectionClose(INetMQBrokerClient client, long methodCallId)
        {
            // Captured before the client is disposed in the finally block, so the log line after
            // it can still use the name.
            var clientName = client?.ClientName;
            try
            {
                connectionClean(client);
            }
            finally
            {
                if (client == null || !connections.Remove(client))
                {
                    client?.ConnectionClosed(methodCallId, BrokerErrorCodes.NotConnected);
                }
                else
                {
                    client.ConnectionClosed(methodCallId, BrokerErrorCodes.Success);
                    performanceCounter.RemoveConnection();
                }

                client?.Dispose();
            }

            if (!string.IsNullOrEmpty(clientName))
                netMQDiagnostic?.LogDebug(
                    $"Connection from client {clientName} to tenant {name} closed.");
        }

        /// <summary>
        /// A queue counts as removed when Queue.RemoveClient returns true. Such queues leave the
        /// queue map and are then detached from every exchange. An exchange that becomes removable
        /// is deleted, and the inner loop breaks because that exchange is no longer in use.
        /// </summary>
        private void connectionClean(INetMQBrokerClient client)
        {
            var removedQueues = new List<Queue>();
            // The loop iterates over a copy because queues.Remove runs inside it, and a Dictionary
            // cannot be changed while it is being enumerated.
            var tmpQueues = queues.ToArray();
            foreach (var kvp in tmpQueues)
            {
                if (kvp.Value.RemoveClient(client))
                {
                    removedQueues.Add(kvp.Value);
                    queues.Remove(kvp.Key);
                }
            }

            foreach (var exchange in exchanges.Values.ToArray())
            {
                foreach (var removedQueue in removedQueues)
                {
                    if (exchange.RemoveQueue(removedQueue, null) && exchange.CanBeRemoved)
                    {
                        exchanges.Remove(exchange.Name);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// For a known client, the deadline is pushed 60 seconds ahead and nothing else about the
        /// connection changes. An unknown client is told NotConnected.
        /// </summary>
        private void connectionKeepAlive(INetMQBrokerClient client, long methodCallId)
        {
            if (connections.TryGetValue(client, out var connection))
            {
                connection.Timeout = DateTime.UtcNow.AddSeconds(60);
                client.ConnectionKeptAlive(methodCallId);
                return;
            }

            client.ConnectionNotKeptAlive(methodCallId, BrokerErrorCodes.NotConnected);
        }

        /// <summary>
        /// Creating a name that already exists is not an error. The existing exchange is kept with
        /// its original autoDelete value, and the client still receives ExchangeCreated.
        /// </summary>
        private void exchangeCreate(INetMQBrokerClient client, long methodCallId, string exchangeName, bool autoDelete)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.ExchangeNotCreated(methodCallId, exchangeName, BrokerErrorCodes.NotConnected);
                return;
            }

            // Any one of the listed bits in any of the user's entries is enough to pass this
            // check.
            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageExchange)) != 0))
            {
                client.ExchangeNotCreated(methodCallId, exchangeName, BrokerErrorCodes.AccessDenied);
                return;
            }

            if (!exchanges.ContainsKey(exchangeName))
            {
                exchanges[exchangeName] = new Exchange(exchangeName, autoDelete, worker);
                performanceCounter.AddExchange();
                netMQDiagnostic?.LogDebug($"Exchange {exchangeName} created.");
            }

            client.ExchangeCreated(methodCallId, exchangeName);
        }

        /// <summary>
        /// Queues bound to the deleted exchange stay in the queue map with BoundExchangeName
        /// cleared, so they can still be published to by name.
        /// </summary>
        private void exchangeDelete(INetMQBrokerClient client, long methodCallId, string exchangeName)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.ExchangeNotDeleted(methodCallId, exchangeName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageExchange)) != 0))
            {
                client.ExchangeNotDeleted(methodCallId, exchangeName, BrokerErrorCodes.AccessDenied);
                return;
            }

            if (!exchanges.TryGetValue(exchangeName, out Exchange exchange))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to delete exchange {exchangeName} from client {client.ClientName}: ExchangeNotExist");
                client.ExchangeNotDeleted(methodCallId, exchangeName, BrokerErrorCodes.ExchangeNotExist);
                return;
            }

            // The bound names are read before the exchange leaves the map, so they are still
            // available for the loop below.
            var boundQueueNames = exchange.GetBoundQueueNames();
            exchanges.Remove(exchangeName);

            foreach (var name in boundQueueNames)
            {
                if (queues.TryGetValue(name, out Queue queue))
                    queue.BoundExchangeName = null;
            }

            client.ExchangeDeleted(methodCallId, exchangeName);
            performanceCounter.RemoveExchange();
            netMQDiagnostic?.LogDebug($"Exchange {exchangeName} deleted.");
        }

        /// <summary>
        /// As in exchangeCreate, a repeated create keeps the existing queue with its original
        /// messageTimeToLive. The monitoring name has the form tenant/queue, for example
        /// "t1/orders".
        /// </summary>
        private void queueCreate(INetMQBrokerClient client, long methodCallId, string queueName, int messageTimeToLive)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotCreated(methodCallId, queueName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageQueue)) != 0))
            {
                client.QueueNotCreated(methodCallId, queueName, BrokerErrorCodes.AccessDenied);
                return;
            }

            if (!queues.ContainsKey(queueName))
            {
                var monitoringNameBase = $"{name}/{queueName}";
                queues[queueName] = new Queue(queueName, messageTimeToLive, worker, monitoringNameBase);
                performanceCounter.AddQueue();
                netMQDiagnostic?.LogDebug($"Queue {queueName} created.");
            }

            client.QueueCreated(methodCallId, queueName);
        }

        private void queueDelete(INetMQBrokerClient client, long methodCallId, string queueName)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotDeleted(methodCallId, queueName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageQueue)) != 0))
            {
                client.QueueNotDeleted(methodCallId, queueName, BrokerErrorCodes.AccessDenied);
                return;
            }

            if (!queues.TryGetValue(queueName, out Queue queue))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to delete queue {queueName} from client {client.ClientName}: QueueNotExist");
                client.QueueNotDeleted(methodCallId, queueName, BrokerErrorCodes.QueueNotExist);
                return;
            }

            // The queue is detached from its bound exchange before it leaves the map, so the
            // exchange no longer holds it.
            if (queue.BoundExchangeName != null && exchanges.TryGetValue(queue.BoundExchangeName, out Exchange exchange))
            {
                exchange.RemoveQueue(queue, null);
            }

            queues.Remove(queueName);
            client.QueueDeleted(methodCallId, queueName);
            performanceCounter.RemoveQueue();
            netMQDiagnostic?.LogDebug($"Queue {queueName} deleted.");
        }

        /// <summary>
        /// The exchange is looked up before the queue, so when both are missing the client hears
        /// ExchangeNotExist. No reply is sent here on success; client and methodCallId are passed
        /// to Exchange.Bind.
        /// </summary>
        private void queueBind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName,
            string[] keys)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotBound(methodCallId, exchangeName, queueName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageExchange |
                                     AccessMasks.ManageQueue)) != 0))
            {
                client.QueueNotBound(methodCallId, exchangeName, queueName, BrokerErrorCodes.AccessDenied);
                return;
            }

            if (!exchanges.TryGetValue(exchangeName, out Exchange exchange))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to bind queue {queueName} to exchange {exchangeName} from client {client.ClientName}: ExchangeNotExist");
                client.QueueNotBound(methodCallId, exchangeName, queueName, BrokerErrorCodes.ExchangeNotExist);
                return;
            }

            if (!queues.TryGetValue(queueName, out Queue queue))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to bind queue {queueName} to exchange {exchangeName} from client {client.ClientName}: QueueNotExist");
                client.QueueNotBound(methodCallId, exchangeName, queueName, BrokerErrorCodes.QueueNotExist);
                return;
            }

            exchange.Bind(client, methodCallId, queue, keys);
        }

        private void queueUnbind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName,
            string[] keys)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotUnbound(methodCallId, exchangeName, queueName,
                    BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.ManageExchange |
                                     AccessMasks.ManageQueue)) != 0))
            {
                client.QueueNotUnbound(methodCallId, exchangeName, queueName, BrokerErrorCodes.AccessDenied);
                return;
            }

            // Null or empty names are rejected before the lookup, because Dictionary.TryGetValue
            // throws on a null key.
            if (string.IsNullOrEmpty(exchangeName) || !exchanges.TryGetValue(exchangeName, out Exchange exchange))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to unbind queue {queueName} from {exchangeName} from client {client.ClientName}: ExchangeNotExist");
                client.QueueNotUnbound(methodCallId, exchangeName, queueName, BrokerErrorCodes.ExchangeNotExist);
                return;
            }

            if (string.IsNullOrEmpty(queueName) || !queues.TryGetValue(queueName, out Queue queue))
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to unbind queue {queueName} from {exchangeName} from client {client.ClientName}: QueueNotExist");
                client.QueueNotUnbound(methodCallId, exchangeName, queueName, BrokerErrorCodes.QueueNotExist);
                return;
            }

            // No reply is sent here on success; client and methodCallId are passed to
            // Exchange.Unbind.
            exchange.Unbind(client, methodCallId, queue, keys);
        }

        // exclusive: true means reading every incoming message from the queue, needed for request answer, or other, where only one client is interested in messages from the queue
        // exclusive: false means sharing the incoming messages from one queue between more than one receiver, this way, increasing queue message throughput
        private void queueSubscribe(INetMQBrokerClient client, long methodCallId, string queueName,
            int clientSubscriberId, bool exclusive)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotSubscribed(methodCallId, queueName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.Subscribe)) != 0))
            {
                client.QueueNotSubscribed(methodCallId, queueName, BrokerErrorCodes.AccessDenied);
                return;
            }

            // No reply is sent here on success; client and methodCallId are passed to
            // Queue.Subscribe.
            if (queues.TryGetValue(queueName, out Queue queue))
            {
                queue.Subscribe(client, methodCallId, clientSubscriberId, exclusive);
                netMQDiagnostic?.LogDebug($"Queue {queueName} subscribed from client {client.ClientName}.");
            }
            else
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to subscribe queue {queueName} from client {client.ClientName}: QueueNotExist");
                client.QueueNotSubscribed(methodCallId, queueName, BrokerErrorCodes.QueueNotExist);
            }
        }

        private void queueUnsubscribe(INetMQBrokerClient client, long methodCallId, string queueName,
            int clientSubscriberId)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.QueueNotUnsubscribed(methodCallId, queueName, BrokerErrorCodes.NotConnected);
                return;
            }

            if (queues.TryGetValue(queueName, out Queue queue))
            {
                // When Unsubscribe returns true and the queue reports it can be removed, the queue
                // is detached from the exchanges and dropped at once, instead of waiting for
                // RemoveUnusedExchangesAndQueues.
                if (queue.Unsubscribe(client, methodCallId, clientSubscriberId) && queue.Remove())
                {
                    // No more subscribers, the queue can be removed or will be removed by queue cleaner
                    foreach (var exchange in exchanges.Values.ToArray())
                    {
                        if (exchange.RemoveQueue(queue, null) && exchange.CanBeRemoved)
                        {
                            exchanges.Remove(exchange.Name);
                            // The break ends the search at the first exchange that gets deleted.
                            // Exchanges visited before it have already had the queue removed.
                            break;
                        }
                    }

                    queues.Remove(queueName);
                    netMQDiagnostic?.LogDebug(
                        $"Queue {queueName} removed caused by unsubscribe from client {client.ClientName}: QueueNotExist");
                }

                netMQDiagnostic?.LogDebug($"Queue {queueName} unsubscribed from client {client.ClientName}.");
            }
            else
            {
                netMQDiagnostic?.LogDebug(
                    $"Failed to unsubscribe queue {queueName} from client {client.ClientName}: QueueNotExist");
                client.QueueNotUnsubscribed(methodCallId, queueName, BrokerErrorCodes.QueueNotExist);
            }
        }

        /// <summary>
        /// An exchange name takes precedence; the name is tried as a queue only when no exchange
        /// matches. Both outcomes carry BrokerErrorCodes.Success, so the answer lies in which
        /// callback is called. NotConnected is the only error this handler reports.
        /// </summary>
        private void receiverIsAvailable(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName,
            string key)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                client?.ReceiverIsNotAvailable(methodCallId, BrokerErrorCodes.NotConnected);
                return;
            }

            if (exchanges.TryGetValue(exchangeOrQueueName, out Exchange exchange)
                    ? exchange.IsReceiverAvailable(key)
                    : queues.TryGetValue(exchangeOrQueueName, out Queue queue) && queue.IsReceiverAvailable())
            {
                client.ReceiverIsAvailable(methodCallId, BrokerErrorCodes.Success);
            }
            else
            {
                client.ReceiverIsNotAvailable(methodCallId, BrokerErrorCodes.Success);
            }
        }

        /// <summary>
        /// Failure replies are sent only when the message asks for Delivered notification;
        /// otherwise a rejected message is dropped without a reply.
        /// </summary>
        private void messagePublish(INetMQBrokerClient client, string nameOfExchangeOrQueue, MessageData message)
        {
            if (client == null || !connections.ContainsKey(client))
            {
                if ((message.NotifyFlags & NotifyFlags.Delivered) != 0)
                    client?.MessageNotDelivered(message.SendingClientMessageId,
                        BrokerErrorCodes.NotConnected);
                return;
            }

            if (!permissions.Any(p =>
                    p.UserId == client.UserId &&
                    (p.AccessMask & (AccessMasks.AdministrateTenant | AccessMasks.Publish)) != 0))
            {
                if ((message.NotifyFlags & NotifyFlags.Delivered) != 0)
                    client.MessageNotDelivered(message.SendingClientMessageId, BrokerErrorCodes.AccessDenied);
                return;
            }

            // Exchanges are searched before queues, so a name used by both is routed through the
            // exchange.
            if (exchanges.TryGetValue(nameOfExchangeOrQueue, out Exchange exchange))
            {
                exchange.Publish(message);
                performanceCounter.AddPublishMessage();
                return;
            }

            if (queues.TryGetValue(nameOfExchangeOrQueue, out Queue queue))
            {
                // A direct queue publish has exactly one receiving queue, so the count is set to
                // 1. The exchange path above does not set it here.
                message.QueueReceiverCount = 1;
                queue.Publish(message);
                performanceCounter.AddPublishMessage();
                return;
            }

            if ((message.NotifyFlags & NotifyFlags.Delivered) != 0)
                client.MessageNotDelivered(message.SendingClientMessageId,
                    BrokerErrorCodes.ExchangeOrQueueDoesNotExist);
        }

        /// <summary>
        /// Unknown queue names are ignored without a reply, and the processed counter is increased
        /// only when the queue exists.
        /// </summary>
        private void messageFinished(INetMQBrokerClient client, string queueName, long clientMessageId)
        {
            if (queues.TryGetValue(queueName, out Queue queue))
            {
                queue.EndProcessing(client, clientMessageId);
                performanceCounter.AddProcessedMessage();
            }
        }

        /// <summary>
        /// A connection is dead when its client needs keep-alive checks and the deadline set by
        /// connectionEstablish or connectionKeepAlive has passed. Example: a keep-alive at t
        /// seconds gives a deadline of t+60, and the first 6 second tick after that marks the
        /// connection dead.
        /// </summary>
        private void checkConnectionTimeouts(object[] parameters)
        {
            var now = DateTime.UtcNow;
            // ToArray collects the matches before any close starts. The warning is logged once per
            // dead connection found in this pass.
            var deadConnections = connections.Where(kvp =>
            {
                if (kvp.Key.NeedsKeepAliveCheck && kvp.Value.Timeout < now)
                {
                    netMQDiagnostic?.LogWarning(
                        $"Connection from client {kvp.Key.ClientName} to tenant {name} is dead!");
                    return true;
                }

                return false;
            }).ToArray();

            for (var i = 0; i < deadConnections.Length; i++)
            {
                var deadConnection = deadConnections[i];
                // Each close goes through the public ConnectionClose, which queues a further item,
                // so removal happens after this check has finished. -1 is passed because no client
                // call triggered the close.
                worker.AddWorkItem(p => { ConnectionClose(deadConnection.Key, -1); }, null, true);
            }
        }

        /// <summary>
        /// Queued every 50 ms. Each queue then checks its own messages against the time-to-live
        /// given when the queue was created.
        /// </summary>
        private void checkMessageTimeouts(object[] parameters)
        {
            foreach (var queue in queues.Values)
            {
                queue.CheckMessageTimeouts();
            }
        }
    }
}
