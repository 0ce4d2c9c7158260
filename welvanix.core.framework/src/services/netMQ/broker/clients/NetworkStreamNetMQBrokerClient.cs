using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.messaging;
using welvanix.core.framework.services.netMQ.procedureCalls;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.services.netMQ.broker.clients
{
    /// <summary>
    /// Implementation of <see cref="INetMQBrokerClient"/> using <see cref="ProcedureCallManager{TProcedureId}"/>
    /// that accepts I/O channel via <see cref="IProcedureCallStreamReader{TProcedureId}"/> and <see cref="IProcedureCallStreamWriter{TProcedureId}"/>
    /// delegates for data handling.
    /// </summary>
    public sealed class NetworkStreamNetMQBrokerClient : INetMQBrokerClient, IDisposable
    {
        /// <summary>
        /// Target of every incoming call; also receives this client back as the caller so the
        /// broker can answer through the response methods below.
        /// </summary>
        private readonly INetMQBroker broker;
        /// <summary>
        /// Owns the stream reader and writer; created once in the constructor and disposed together
        /// with this client.
        /// </summary>
        private readonly ProcedureCallManager<int> procedureCallManager;
        /// <summary>
        /// Keyed by the sending client's message ID, so deliveries of one message to several
        /// consumers of this client share one context until all of them report back.
        /// </summary>
        private readonly ConcurrentDictionary<long, MessageProcessingContext> processingMessageContexts = new ConcurrentDictionary<long, MessageProcessingContext>();

        /// <summary>
        /// Tracks one published message while this client consumes it: how many copies were handed
        /// out and how many have been acknowledged.
        /// </summary>
        private sealed class MessageProcessingContext
        {
            public MessageData message;
            /// <summary>
            /// Raised with Interlocked in MessageProcess each time the same message ID is delivered
            /// again to this client.
            /// </summary>
            public int deliveredCount;
            /// <summary>
            /// Compared against deliveredCount; the context is dropped once every delivered copy
            /// has been acknowledged.
            /// </summary>
            public int processedCount;
            public string queueName;
        }

        /// <summary>
        /// Creates new instance of <see cref="NetworkStreamNetMQBrokerClient"/> with specified <paramref name="broker"/>.
        /// Set input/output channel via specific <see cref="IProcedureCallStreamReader{TProcedureId}"/> and
        /// <see cref="IProcedureCallStreamWriter{TProcedureId}"/> instances.
        /// </summary>
        /// <param name="broker">The broker to work with.</param>
        /// <param name="procedureCallManagerFactory"><see cref="ProcedureCallManager{TConstants}"/> instance factory.</param>
        /// <param name="procedureCallStreamReader">Newtork stream content reader component for procedure calls.</param>
        /// <param name="procedureCallStreamWriter">Newtork stream content writer component for procedure calls.</param>
        /// <param name="logDiagnostic">Diagnostic message logging delegate.</param>
        public NetworkStreamNetMQBrokerClient(INetMQBroker broker, IProcedureCallManagerFactory<int> procedureCallManagerFactory,
            IProcedureCallStreamReader<int> procedureCallStreamReader, IProcedureCallStreamWriter<int> procedureCallStreamWriter, Action<string> logDiagnostic = null)
        {
            // Set message broker
            this.broker = broker;

            // Set up a procedure call manager with a connected stream
            Dictionary<int, Action<object[]>> receivedRpcProcessors = new Dictionary<int, Action<object[]>>
            {
                // ID 0: CREATE USER
                // parameters: Method call count, User name, Password
                [0] = (parameters) =>
                {
                    // Each handler casts by position, so argument order and types must match what
                    // the remote side sends; a wrong type throws InvalidCastException inside the
                    // handler.
                    broker.UserCreate(this, (long)parameters[0], (string)parameters[1], (string)parameters[2]);
                },
                // ID 1: UPDATE USER
                // parameters: Method call count, User ID, New user name (or null), Not password change?
                [1] = (parameters) =>
                {
                    // Convert.ToInt32 is used for IDs because the deserializer may hand over a
                    // long or another numeric type instead of an int.
                    broker.UserChange(this, (long)parameters[0], Convert.ToInt32(parameters[1]), (string)parameters[2], (bool)parameters[3]);
                },
                // ID 2: UPDATE USER PASSWORD
                // parameters: Method call count, User ID, Old password, New password
                [2] = (parameters) =>
                {
                    broker.UserPasswordChange(this, (long)parameters[0], Convert.ToInt32(parameters[1]), (string)parameters[2], (string)parameters[3]);
                },
                // ID 3: DELETE USER
                // parameters: Method call count, User ID
                [3] = (parameters) =>
                {
                    broker.UserDelete(this, (long)parameters[0], Convert.ToInt32(parameters[1]));
                },
                // ID 4: GET USER
                // parameters: Method call count, User ID
                [4] = (parameters) =>
                {
                    broker.UserRead(this, (long)parameters[0], Convert.ToInt32(parameters[1]));
                },
                // ID 5: GET USER PERMISSIONS
                // parameters: Method call count, User ID
                [5] = (parameters) =>
                {
                    broker.UserPermissionsRead(this, (long)parameters[0], Convert.ToInt32(parameters[1]));
                },
                // ID 6: GET USERS
                // parameters: Method call count
                [6] = (parameters) =>
                {
                    broker.UsersRead(this, (long)parameters[0]);
                },
                // ID 7: CREATE TENANT
                // parameters: Method call count, Tenant name
                [7] = (parameters) =>
                {
                    broker.TenantCreate(this, (long)parameters[0], (string)parameters[1]);
                },
                // ID 8: DELETE TENANT
                // parameters: Method call count, Tenant name
                [8] = (parameters) =>
                {
                    broker.TenantDelete(this, (long)parameters[0], (string)parameters[1]);
                },
                // ID 9: GET TENANTS
                // parameters: Method call count
                [9] = (parameters) =>
                {
                    broker.TenantsRead(this, (long)parameters[0]);
                },
                // ID 10: GET TENANT PERMISSIONS
                // parameters: Method call count, Tenant name
                [10] = (parameters) =>
                {
                    broker.TenantPermissionsRead(this, (long)parameters[0], (string)parameters[1]);
                },
                // ID 11: ADD TENANT PERMISSION
                // parameters: Method call count, Tenant name, User ID, Access mask
                [11] = (parameters) =>
                {
                    broker.TenantPermissionAdd(this, (long)parameters[0], (string)parameters[1], Convert.ToInt32(parameters[2]), (long)parameters[3]);
                },
                // ID 12: DELETE TENANT PERMISSION
                // parameters: Method call count, Tenant name, User ID, Access mask
                [12] = (parameters) =>
                {
                    broker.TenantPermissionDelete(this, (long)parameters[0], (string)parameters[1], Convert.ToInt32(parameters[2]), (long)parameters[3]);
                },
                // ID 13: REQUEST CONNECTION
                // parameters: Method call count, Tenant name, User name, Password, Client name
                [13] = (parameters) =>
                {
                    // Tenant and client name are stored before the broker is asked, so they are
                    // already set when the broker answers through ConnectionEstablished.
                    Tenant = (string)parameters[1];
                    ClientName = (string)parameters[4];
                    // Cannot wait for acknowledgement: after successful connection establish,
                    // the broker waits for confirmations from other RPCs
                    // (e.g., (broker) create exchange --> (client) exchange CREATED)
                    broker.ConnectionEstablish(this, (long)parameters[0], Tenant, (string)parameters[2], (string)parameters[3]);
                },
                // CALL 14: KEEP CONNECTION ALIVE
                // parameters: Method call count
                [14] = (parameters) =>
                {
                    broker.ConnectionKeepAlive(this, (long)parameters[0]);
                },
                // CALL 15: CLOSE CONNECTION
                // parameters: Method call count
                [15] = (parameters) =>
                {
                    broker.ConnectionClose(this, (long)parameters[0]); // Cannot wait for acknowledgement: after this, connection is dropped
                },
                // CALL 16: CREATE EXCHANGE
                // parameters: Method call count, Exchange name, Binary data handling flag
                [16] = (parameters) =>
                {
                    broker.ExchangeCreate(this, (long)parameters[0], (string)parameters[1], (bool)parameters[2]);
                },
                // CALL 17: DELETE EXCHANGE
                // parameters: Method call count, Exchange name
                [17] = (parameters) =>
                {
                    broker.ExchangeDelete(this, (long)parameters[0], (string)parameters[1]);
                },
                // CALL 18: CREATE QUEUE
                // parameters: Method call count, Queue name, Message handling type
                [18] = (parameters) =>
                {
                    broker.QueueCreate(this, (long)parameters[0], (string)parameters[1], Convert.ToInt32(parameters[2]));
                },
                // CALL 19: DELETE QUEUE
                // parameters: Method call count, Queue name
                [19] = (parameters) =>
                {
                    broker.QueueDelete(this, (long)parameters[0], (string)parameters[1]);
                },
                // CALL 20: BIND QUEUE
                // parameters: Method call count, Exchange name, Queue name, List of binding keys -- JArray required to deserialize into string[] !!!
                [20] = (parameters) =>
                {
                    // Arrays come in as JArray from Newtonsoft.Json and must be converted
                    // explicitly; a null list stays null thanks to the null-conditional call.
                    broker.QueueBind(this, (long)parameters[0], (string)parameters[1], (string)parameters[2], ((JArray)parameters[3])?.ToObject<string[]>());
                },
                // CALL 21: UNBIND QUEUE
                // parameters: Method call count, Exchange name, Queue name, List of unbinding keys -- JArray required to deserialize into string[] !!!
                [21] = (parameters) =>
                {
                    broker.QueueUnbind(this, (long)parameters[0], (string)parameters[1], (string)parameters[2], ((JArray)parameters[3])?.ToObject<string[]>());
                },
                // CALL 22: SUBSCRIBE TO QUEUE
                // parameters: Method call count, Queue name, Client subscriber ID, Exclusive flag
                [22] = (parameters) =>
                {
                    broker.QueueSubscribe(this, (long)parameters[0], (string)parameters[1], Convert.ToInt32(parameters[2]), (bool)parameters[3]);
                },
                // CALL 23: UNSUBSCRIBE FROM QUEUE
                // parameters: Method call count, Queue name, Client subscriber ID
                [23] = (parameters) =>
                {
                    broker.QueueUnsubscribe(this, (long)parameters[0], (string)parameters[1], Convert.ToInt32(parameters[2]));
                },
                // CALL 24: SEND MESSAGE
                // parameters: Method call count, Routing key, Sending client message ID,
                //      Routing key, Data, Notification flags
                [24] = (parameters) =>
                {
                    // The envelope starts with no receivers and this client as sender, stamped in
                    // UTC so age calculations are independent of the server's time zone.
                    MessageData message = new MessageData
                    {
                        SendingClientMessageId = (long)parameters[2],
                        Key = (string)parameters[3],
                        Data = (byte[])parameters[4],
                        NotifyFlags = Convert.ToInt32(parameters[5]),
                        QueueReceiverCount = 0,
                        SendingClient = this,
                        SendTime = DateTime.UtcNow
                    };
                    this.broker.MessagePublish(this, (long)parameters[0], (string)parameters[1], message); // Cannot wait for acknowledgement: async processing required
                },
                // CALL 25: FINISH MESSAGE PROCESSING
                // parameters: Queue name, Session ID
                [25] = (parameters) =>
                {
                    broker.MessageFinished(this, (string)parameters[0], (long)parameters[1]); // Cannot wait for acknowledgement: there is no reply!
                },
                // -- REPLIES START HERE --
                // REPLY 26: ACKNOWLEDGE MESSAGE DELIVERY
                // parameters: Method call count, Count of delivered queues
                [26] = (parameters) =>
                {
                    // Here the first parameter is the message ID that MessageProcess registered,
                    // not a method call count.
                    var messageId = (long)parameters[0];
                    // Bit 2 of NotifyFlags asks for a delivery notice; without it the reply is
                    // ignored. An unknown ID, such as one already removed, is ignored too.
                    if (processingMessageContexts.TryGetValue(messageId, out var context) && (context.message.NotifyFlags & 2) != 0)
                    {
                        // Statistics keys take the form "tenant/queue", using the sender's tenant,
                        // not this consumer's.
                        this.broker.Statistics?.NextDelivered(context.message.SendingClient.Tenant + "/" + context.queueName);
                        this.broker.Statistics?.NextNotified(context.message.SendingClient.Tenant + "/" + context.queueName);
                        // The notice goes back to the publishing client, which may be a different
                        // connection from this one.
                        context.message.SendingClient.MessageDelivered(messageId, Convert.ToInt32(parameters[1]));
                    }
                },
                // REPLY 27: ACKNOWLEDGE MESSAGE PROCESSING
                // parameters: Client message ID, Queue receiver count, Queue name, Error
                [27] = (parameters) =>
                {
                    var messageId = (long)parameters[0];
                    if (processingMessageContexts.TryGetValue(messageId, out var context))
                    {
                        // Bit 4 of NotifyFlags asks for a processing result to be forwarded to the
                        // publisher, including the error text from parameter 3.
                        if ((context.message.NotifyFlags & 4) != 0)
                        {
                            this.broker.Statistics?.NextNotified(context.message.SendingClient.Tenant + "/" + context.queueName);
                            context.message.SendingClient.MessageProcessed(messageId, Convert.ToInt32(parameters[1]), (string)parameters[3]);
                        }
                        // Removes the context only after as many acknowledgements as deliveries;
                        // >= also covers extra replies. A delivery added after removal starts a
                        // fresh context.
                        if (Interlocked.Increment(ref context.processedCount) >= context.deliveredCount)
                            processingMessageContexts.TryRemove(messageId, out _);
                    }
                    // Runs even for an unknown message ID, so the broker always releases the queue
                    // slot once a consumer replies.
                    this.broker.MessageFinished(this, (string)parameters[2], messageId);
                },
                // CALL 28: GET TENANT STATISTIC
                // parameters: Method call count, Tenant name
                [28] = (parameters) =>
                {
                    broker.TenantStatisticRead(this, (long)parameters[0], (string)parameters[1]);
                },
                // CALL 29: GET QUEUE STATISTIC
                // parameters: Method call count, Tenant name, Queue name
                [29] = (parameters) =>
                {
                    broker.QueueStatisticRead(this, (long)parameters[0], (string)parameters[1], (string)parameters[2]);
                },
                // CALL 30: HAS QUEUE CONSUMER
                // parameters: Method call count, Tenant name, Queue name
                [30] = (parameters) =>
                {
                    broker.QueueHasConsumer(this, (long)parameters[0], (string)parameters[1], (string)parameters[2]);
                }
            };
            // A failed read or write disposes the whole client, which also removes it from the
            // broker.
            procedureCallManager = procedureCallManagerFactory.CreateProcedureCallManager(procedureCallStreamReader, procedureCallStreamWriter, receivedRpcProcessors, 
                () =>
                {
                    logDiagnostic?.Invoke("Dispose client connection. Reason: read failed!");
                    Dispose(); 
                }, 
                () =>
                {
                    logDiagnostic?.Invoke("Dispose client connection. Reason: write failed!");
                    Dispose(); 
                });
        }

        /// <summary>
        /// The tenant of the client.
        /// </summary>
        public string Tenant { get; private set; }

        /// <summary>
        /// The name of the client.
        /// </summary>
        public string ClientName { get; private set; }

        /// <summary>
        /// The ID of the client user.
        /// </summary>
        public int UserId { get; private set; }

        /// <summary>
        /// Set to <see langword="true"/> to periodically check whether client is still responsible.
        /// </summary>
        public bool NeedsKeepAliveCheck => true;

        #region Sent responses

        // RESPONSE 0: CREATE USER
        // parameters: Method call count, User name, Reason
        public void UserCreated(long methodCallId, string userName)
        {
            // Success replies send reason 0; the Not... variants reuse the same procedure ID with
            // a nonzero reason, so the client tells them apart by that field.
            procedureCallManager.StartRpc(0, new object[] { methodCallId, userName, 0});
        }

        public void UserNotCreated(long methodCallId, string userName, int reason)
        {
            procedureCallManager.StartRpc(0, new object[] { methodCallId, userName, reason });
        }

        //  RESPONSE 1: UPDATE USER
        // parameters: Method call count, User ID, Reason
        public void UserChanged(long methodCallId, int userId)
        {
            procedureCallManager.StartRpc(1, new object[] { methodCallId, userId, 0 });
        }

        public void UserNotChanged(long methodCallId, int userId, int reason)
        {
            procedureCallManager.StartRpc(1, new object[] { methodCallId, userId, reason });
        }

        // RESPONSE 2: UPDATE USER PASSWORD
        // parameters: Method call count, User ID, Reason
        public void UserPasswordChanged(long methodCallId, int userId)
        {
            procedureCallManager.StartRpc(2, new object[] { methodCallId, userId, 0});
        }

        public void UserPasswordNotChanged(long methodCallId, int userId, int reason)
        {
            procedureCallManager.StartRpc(2, new object[] { methodCallId, userId, reason });
        }

        // RESPONSE 3: DELETE USER
        // parameters: Method call count, User ID, Reason
        public void UserDeleted(long methodCallId, int userId)
        {
            procedureCallManager.StartRpc(3, new object[] { methodCallId, userId, 0 });
        }

        public void UserNotDeleted(long methodCallId, int userId, int reason)
        {
            procedureCallManager.StartRpc(3, new object[] { methodCallId, userId, reason });
        }

        // RESPONSE 4: GET USER
        // parameters: Method call count, User ID, User data, Reason
        public void UserRead(long methodCallId, int userId, UserData user)
        {
            procedureCallManager.StartRpc(4, new object[] { methodCallId, userId, user, 0 });
        }

        public void UserNotRead(long methodCallId, int userId, int reason)
        {
            // On failure the data slot is null so the array keeps the same length as a success
            // reply.
            procedureCallManager.StartRpc(4, new object[] { methodCallId, userId, null, reason });
        }

        // RESPONSE 5: GET USER PERMISSIONS
        // parameters: Method call count, User ID, User permissions, Reason
        public void UserPermissionsRead(long methodCallId, int userId, PermissionData[] permissions)
        {
            procedureCallManager.StartRpc(5, new object[] { methodCallId, userId, permissions, 0 });
        }

        public void UserPermissionsNotRead(long methodCallId, int userId, int reason)
        {
            procedureCallManager.StartRpc(5, new object[] { methodCallId, userId, null, reason });
        }

        // RESPONSE 6: GET USERS
        // parameters: Method call count, Users, Reason
        public void UsersRead(long methodCallId, UserData[] users)
        {
            procedureCallManager.StartRpc(6, new object[] { methodCallId, users, 0 });
        }

        public void UsersNotRead(long methodCallId, int reason)
        {
            procedureCallManager.StartRpc(6, new object[] { methodCallId, null, reason });
        }

        // RESPONSE 7: CREATE TENANT
        // parameters: Method call count, Tenant name, Reason
        public void TenantCreated(long methodCallId, string tenantName)
        {
            procedureCallManager.StartRpc(7, new object[] { methodCallId, tenantName, 0 });
        }

        public void TenantNotCreated(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(7, new object[] { methodCallId, tenantName, reason });
        }

        // RESPONSE 8: DELETED TENANT
        // parameters: Method call count, Tenant name, Reason
        public void TenantDeleted(long methodCallId, string tenantName)
        {
            procedureCallManager.StartRpc(8, new object[] { methodCallId, tenantName, 0 });
        }

        public void TenantNotDeleted(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(8, new object[] { methodCallId, tenantName, reason });
        }

        // RESPONSE 9: GET TENANTS
        // parameters: Method call count, Tenant names, Reason
        public void TenantsRead(long methodCallId, string[] tenantNames)
        {
            procedureCallManager.StartRpc(9, new object[] { methodCallId, tenantNames, 0 });
        }

        public void TenantsNotRead(long methodCallId, int reason)
        {
            procedureCallManager.StartRpc(9, new object[] { methodCallId, null, reason });
        }

        // RESPONSE 10: GET TENANT PERMISSIONS
        // parameters: Method call count, Tenant name, Tenant permissions, Reason
        public void TenantPermissionsRead(long methodCallId, string tenantName, PermissionData[] permissions)
        {
            procedureCallManager.StartRpc(10, new object[] { methodCallId, tenantName, permissions, 0 });
        }

        public void TenantPermissionsNotRead(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(10, new object[] { methodCallId, tenantName, null, reason });
        }

        // RESPONSE 11: ADD TENANT PERMISSION
        // parameters: Method call count, Tenant name, Reason
        public void TenantPermissionAdded(long methodCallId, string tenantName)
        {
            procedureCallManager.StartRpc(11, new object[] { methodCallId, tenantName, 0 });
        }

        public void TenantPermissionNotAdded(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(11, new object[] { methodCallId, tenantName, reason });
        }

        // RESPONSE 12: DELETE TENANT PERMISSION
        // parameters: Method call count, Tenant name, Reason
        public void TenantPermissionDeleted(long methodCallId, string tenantName)
        {
            procedureCallManager.StartRpc(12, new object[] { methodCallId, tenantName, 0 });
        }

        public void TenantPermissionNotDeleted(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(12, new object[] { methodCallId, tenantName, reason });
        }


        // RESPONSE 13: ESTABLISH CONNECTION
        // parameters: Method call count, User ID, Access mask, Reason
        public void ConnectionEstablished(long methodCallId, int userId, long accessMask)
        {
            // UserId is set only on success; after a rejection it keeps its previous value, 0 for
            // a new client.
            UserId = userId;
            procedureCallManager.StartRpc(13, new object[] { methodCallId, userId, accessMask, 0 });
        }

        public void ConnectionRejected(long methodCallId, int reason)
        {
            // A rejection sends zero for user ID and access mask; only the reason is meaningful.
            procedureCallManager.StartRpc(13, new object[] { methodCallId, 0, 0, reason });
        }


        // RESPONSE 14: KEEP CONNECTION ALIVE
        // parameters: Method call count, Reason
        public void ConnectionKeptAlive(long methodCallId)
        {
            procedureCallManager.StartRpc(14, new object[] { methodCallId, 0 });
        }

        public void ConnectionNotKeptAlive(long methodCallId, int reason)
        {
            procedureCallManager.StartRpc(14, new object[] { methodCallId, reason });
        }


        // CLOSE 15: CLOSE CONNECTION
        // parameters: Method call count, Reason
        public void ConnectionClosed(long methodCallId, int reason)
        {
            procedureCallManager.StartRpc(15, new object[] { methodCallId, reason });
        }


        // RESPONSE 16: CREATE EXCHANGE
        // parameters: Method call count, Exchange name, Reason
        public void ExchangeCreated(long methodCallId, string exchangeName)
        {
            procedureCallManager.StartRpc(16, new object[] { methodCallId, exchangeName, 0 });
        }

        public void ExchangeNotCreated(long methodCallId, string exchangeName, int reason)
        {
            procedureCallManager.StartRpc(16, new object[] { methodCallId, exchangeName, reason });
        }


        // RESPONSE 17: DELETE EXCHANGE
        // parameters: Method call count, Exchange name, Reason
        public void ExchangeDeleted(long methodCallId, string exchangeName)
        {
            procedureCallManager.StartRpc(17, new object[] { methodCallId, exchangeName, 0 });
        }

        public void ExchangeNotDeleted(long methodCallId, string exchangeName, int reason)
        {
            procedureCallManager.StartRpc(17, new object[] { methodCallId, exchangeName, reason });
        }


        // RESPONSE 18: CREATE QUEUE
        // parameters: Method call count, Queue name, Reason
        public void QueueCreated(long methodCallId, string queueName)
        {
            procedureCallManager.StartRpc(18, new object[] { methodCallId, queueName, 0 });
        }

        public void QueueNotCreated(long methodCallId, string queueName, int reason)
        {
            procedureCallManager.StartRpc(18, new object[] { methodCallId, queueName, reason });
        }


        // RESPONSE 22: SUBSCRIBE QUEUE
        // parameters: Method call count, Queue name, Reason
        public void QueueSubscribed(long methodCallId, string queueName)
        {
            procedureCallManager.StartRpc(22, new object[] { methodCallId, queueName, 0 });
        }

        public void QueueNotSubscribed(long methodCallId, string queueName, int reason)
        {
            procedureCallManager.StartRpc(22, new object[] { methodCallId, queueName, reason });
        }


        // RESPONSE 23: UNSUBSCRIBE QUEUE
        // parameters: Method call count, Queue name, Reason
        public void QueueUnsubscribed(long methodCallId, string queueName)
        {
            procedureCallManager.StartRpc(23, new object[] { methodCallId, queueName, 0 });
        }

        public void QueueNotUnsubscribed(long methodCallId, string queueName, int reason)
        {
            procedureCallManager.StartRpc(23, new object[] { methodCallId, queueName, reason });
        }


        // RESPONSE 19: DELETE QUEUE
        // parameters: Method call count, Queue name, Reason
        public void QueueDeleted(long methodCallId, string queueName)
        {
            procedureCallManager.StartRpc(19, new object[] { methodCallId, queueName, 0 });
        }

        public void QueueNotDeleted(long methodCallId, string queueName, int reason)
        {
            procedureCallManager.StartRpc(19, new object[] { methodCallId, queueName, reason });
        }


        // RESPONSE 20: BIND QUEUE
        // parameters: Method call count, Exchange name, Queue name, Reason
        public void QueueBound(long methodCallId, string exchangeName, string queueName)
        {
            procedureCallManager.StartRpc(20, new object[] { methodCallId, exchangeName, queueName, 0 });
        }

        public void QueueNotBound(long methodCallId, string exchangeName, string queueName, int reason)
        {
            procedureCallManager.StartRpc(20, new object[] { methodCallId, exchangeName, queueName, reason });
        }


        // RESPONSE 21: UNBIND QUEUE
        // parameters: Method call count, Exchange name, Queue name, Reason
        public void QueueUnbound(long methodCallId, string exchangeName, string queueName)
        {
            procedureCallManager.StartRpc(21, new object[] { methodCallId, exchangeName, queueName, 0 });
        }

        public void QueueNotUnbound(long methodCallId, string exchangeName, string queueName, int reason)
        {
            procedureCallManager.StartRpc(21, new object[] { methodCallId, exchangeName, queueName, reason });
        }

        // CALL 30: RECEIVER IS AVAILABLE
        // parameters: Method call count, Reason
        public void ReceiverIsAvailable(long methodCallId, int reason)
        {
            // Procedure 30 carries a boolean availability flag before the reason, so both answers
            // share one ID.
            procedureCallManager.StartRpc(30, new object[] { methodCallId, true, reason });
        }

        // CALL 30: RECEIVER IS NOT AVAILABLE
        // parameters: Method call count, Reason
        public void ReceiverIsNotAvailable(long methodCallId, int reason)
        {
            procedureCallManager.StartRpc(30, new object[] { methodCallId, false, reason });
        }

        // CALL 26: DELIVER MESSAGE
        // parameters: Client message ID, Number of receivers
        public void MessageDelivered(long clientMessageId, int queueReceiverCount)
        {
            // The trailing 0 is the reason slot; MessageNotDelivered sends -1 receivers with a
            // nonzero reason.
            procedureCallManager.StartRpc(26, new object[] { clientMessageId, queueReceiverCount, 0 });
        }

        public void MessageNotDelivered(long clientMessageId, int reason)
        {
            procedureCallManager.StartRpc(26, new object[] { clientMessageId, -1, reason });
        }

        // CALL 25: DELIVER MESSAGE TO QUEUE CONSUMER
        // parameters: Queue name, Message data
        public void MessageProcess(string queueName, MessageData message)
        {
            // Counted before the context is created, so consumed statistics include deliveries
            // whose reply never arrives.
            broker.Statistics?.NextConsumed(message.SendingClient.Tenant + "/" + queueName);
            // Count the number of deliveries
            processingMessageContexts.AddOrUpdate(message.SendingClientMessageId,
                (messageId) => new MessageProcessingContext { deliveredCount = 1, queueName = queueName, message = message },
                (messageId, context) => { Interlocked.Increment(ref context.deliveredCount); return context; });
            // Start RPC
            procedureCallManager.StartRpc(25, new object[] { queueName, message }); // Cannot wait for acknowledgement: async processing required
        }

        // CALL 27: FINISH MESSAGE PROCESSING
        // parameters: Client message ID, Consumer queue receiver count, Error message
        public void MessageProcessed(long clientMessageId, int queueReceiverCount, string error)
        {
            // The trailing 1 fills a fourth slot beyond those listed above.
            procedureCallManager.StartRpc(27, new object[] { clientMessageId, queueReceiverCount, error, 1 });
        }

        // RESPONSE 28: GET TENANT STATISTIC
        // parameters: Method call count, Tenant name, Tenant statistic, Reason
        public void TenantStatisticRead(long methodCallId, string tenantName, IntervalCounterData[] intervalCounters)
        {
            procedureCallManager.StartRpc(28, new object[] { methodCallId, tenantName, intervalCounters, 0 });
        }

        public void TenantStatisticNotRead(long methodCallId, string tenantName, int reason)
        {
            procedureCallManager.StartRpc(28, new object[] { methodCallId, tenantName, null, reason });
        }

        // RESPONSE 29: GET QUEUE STATISTIC
        // parameters: Method call count, Tenant name, Queue name, Queue statistic, Reason
        public void QueueStatisticRead(long methodCallId, string tenantName, string queueName, IntervalCounterData[] intervalCounters)
        {
            procedureCallManager.StartRpc(29, new object[] { methodCallId, tenantName, queueName, intervalCounters, 0 });
        }

        public void QueueStatisticNotRead(long methodCallId, string tenantName, string queueName, int reason)
        {
            procedureCallManager.StartRpc(29, new object[] { methodCallId, tenantName, queueName, null, reason });
        }

        #endregion

        public void Dispose()
        {
            // Either field may be null if construction threw partway, hence the null checks.
            procedureCallManager?.Dispose();
            // Also reached from the read or write failure callbacks, so it may run more than once.
            broker?.ConnectionClean(this);
        }
    }
}
