/*
 * Talks to a message broker over a procedure-call stream: each public operation sends a numbered
 * request through the ProcedureCallManager, and most of them block until the matching reply
 * handler wakes them. Requests and replies are paired through asyncMethodCalls, keyed by ids drawn
 * from the shared nextId counter. Published messages are tracked in messageNotifyContexts so that
 * later publish, delivery and processing notices can reach the caller's notify callback. Incoming
 * messages are routed by queue name to processors in queueMessageProcessors and run on tasks.
 * Connect must succeed before other operations, because checkConnection rejects calls while
 * isConnected is false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.services.netMQ.broker.clients;
using welvanix.core.framework.services.netMQ.broker.messaging;
using welvanix.core.framework.services.netMQ.procedureCalls;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace welvanix.core.framework.services.netMQ.clients
{
    public sealed class NetworkStreamNetMQ : INetMQ, IDisposable
    {
        /// <summary>
        /// Holds pending blocking calls by rpc id; an entry is added before its request is sent and
        /// removed by the reply handler that completes it.
        /// </summary>
        private readonly ConcurrentDictionary<long, AsyncMethodCall> asyncMethodCalls = new ConcurrentDictionary<long, AsyncMethodCall>();
        private readonly Timer keepAliveTimer;
        private readonly Action<string> logDiagnostic;
        /// <summary>
        /// Holds notify state per published message id; an entry exists only when Publish got a
        /// notifyAction, and it is removed once no further kind of notice is wanted.
        /// </summary>
        private readonly ConcurrentDictionary<long, MessageNotifyContext> messageNotifyContexts = new ConcurrentDictionary<long, MessageNotifyContext>();
        private readonly ProcedureCallManager<int> procedureCallManager;
        /// <summary>
        /// Keeps one processor per queue name; a later Subscribe to the same queue replaces the
        /// earlier processor.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string, byte[]>> queueMessageProcessors = new ConcurrentDictionary<string, Action<string, byte[]>>();
        /// <summary>
        /// Counts the Close calls currently inside the method and is used only to log a stack trace
        /// at the third overlapping call.
        /// </summary>
        private int closeCalls;
        /// <summary>
        /// Marked volatile because reply handlers, failure callbacks and the keep-alive timer set
        /// it from threads other than the callers that read it.
        /// </summary>
        private volatile bool isConnected;
        /// <summary>
        /// This single counter supplies both rpc ids and published message ids, so the two never
        /// coincide within one instance.
        /// </summary>
        private long nextId;
        /// <summary>
        /// Starts at 0 and is pre-incremented, so the first subscriber gets id 1 and every id
        /// issued is positive.
        /// </summary>
        private int nextSubscriberId;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkStreamNetMQ"/> class.
        /// </summary>
        /// <param name="procedureCallManagerFactory">The procedure call manager factory.</param>
        /// <param name="procedureCallStreamReader">The procedure call stream reader.</param>
        /// <param name="procedureCallStreamWriter">The procedure call stream writer.</param>
        /// <param name="onReadFailed">Called if reading the stream failed.</param>
        /// <param name="onWriteFailed">Called if writing the stream failed.</param>
        /// <param name="logDiagnostic">The log function.</param>
        public NetworkStreamNetMQ(IProcedureCallManagerFactory<int> procedureCallManagerFactory, IProcedureCallStreamReader<int> procedureCallStreamReader, IProcedureCallStreamWriter<int> procedureCallStreamWriter, Action onReadFailed = null, Action onWriteFailed = null, Action<string> logDiagnostic = null)
        {
            this.logDiagnostic = logDiagnostic;
            // Each entry maps a procedure id to the handler for the broker's message with that id.
            // For plain calls the number is the index of the error code in the reply. For calls
            // with a result, the first number is the error-code index and the second is the result
            // index; for example, ReadUser reads its error from parameters[3] and its UserData
            // from parameters[2]. For these reply handlers, index 0 holds the rpc id.
            procedureCallManager = procedureCallManagerFactory.CreateProcedureCallManager(procedureCallStreamReader, procedureCallStreamWriter, new Dictionary<int, Action<object[]>>
            {
                // Key / Reply
                {(int)NetworkStreamProcedureIds.CreateUser, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.ChangeUser, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.ChangeUserPassword, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.DeleteUser, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.ReadUser, parameters => { handleRemoteMethodCall<UserData>(parameters, 3, 2); }},
                {(int)NetworkStreamProcedureIds.ReadUserPermissions, parameters => { handleRemoteMethodCall<PermissionData[]>(parameters, 3, 2); }},
                {(int)NetworkStreamProcedureIds.ReadUsers, parameters => { handleRemoteMethodCall<UserData[]>(parameters, 2, 1); }},
                {(int)NetworkStreamProcedureIds.CreateTenant, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.DeleteTenant, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.ReadTenants, parameters => { handleRemoteMethodCall<string[]>(parameters, 2, 1); }},
                {(int)NetworkStreamProcedureIds.ReadTenantPermissions, parameters => { handleRemoteMethodCall<PermissionData[]>(parameters, 3, 2); }},
                {(int)NetworkStreamProcedureIds.AddTenantPermission, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.DeleteTenantPermission, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.Connect, handleConnect},
                {(int)NetworkStreamProcedureIds.KeepAliveConnection, parameters => { handleRemoteMethodCall(parameters, 1); }},
                {(int)NetworkStreamProcedureIds.Close, parameters => { handleRemoteMethodCall(parameters, 1); }},
                {(int)NetworkStreamProcedureIds.CreateExchange, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.DeleteExchange, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.CreateQueue, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.DeleteQueue, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.Bind, parameters => { handleRemoteMethodCall(parameters, 3); }},
                {(int)NetworkStreamProcedureIds.Unbind, parameters => { handleRemoteMethodCall(parameters, 3); }},
                {(int)NetworkStreamProcedureIds.Subscribe, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.Unsubscribe, parameters => { handleRemoteMethodCall(parameters, 2); }},
                {(int)NetworkStreamProcedureIds.Publish, handleMessagePublished},
                {(int)NetworkStreamProcedureIds.Process, handleMessageProcessing},
                {(int)NetworkStreamProcedureIds.Delivered, handleMessageDelivered},
                {(int)NetworkStreamProcedureIds.Processed, handleMessageProcessed},
                {(int)NetworkStreamProcedureIds.TenantStatistic, parameters => { handleRemoteMethodCall<IntervalCounterData[]>(parameters, 3, 2); }},
                {(int)NetworkStreamProcedureIds.QueueStatistic, parameters => { handleRemoteMethodCall<IntervalCounterData[]>(parameters, 4, 3); }},
                {(int)NetworkStreamProcedureIds.HasConsumer, parameters => { handleRemoteMethodCall<bool>(parameters, 2, 1); }}
            }, () =>
            {
                // The flag is cleared before the caller's callback, so code run from that callback
                // already sees the connection as down and checkConnection rejects new calls.
                isConnected = false; // now disconnected
                onReadFailed?.Invoke();
            }, () =>
            {
                isConnected = false; // now disconnected
                onWriteFailed?.Invoke();
            });

            // Uses a 30000 ms period; because the timer starts here, keep-alive requests go out
            // from construction on, not only after Connect.
            keepAliveTimer = new Timer(30000);
            keepAliveTimer.Elapsed += (sender, args) =>
            {
                try
                {
                    // Waits at most 5 seconds; a timeout or broker error surfaces as an exception
                    // and is reported through the read-failure callback.
                    executeMethodCall((int)NetworkStreamProcedureIds.KeepAliveConnection, 5000);
                }
                catch (Exception e)
                {
                    logDiagnostic?.Invoke("Failed to keep alive the current connection: " + e.Message);
                    onReadFailed?.Invoke();
                }
            };
            keepAliveTimer.AutoReset = true;
            keepAliveTimer.Start();
        }

        public void CreateUser(string userName, string password)
        {
            checkConnection();

            // A wait timeout of -1 makes WaitOne block until the reply arrives or Close cancels
            // the call.
            executeMethodCall((int)NetworkStreamProcedureIds.CreateUser, -1, userName, password);
        }

        public void ChangeUser(int userId, string userName, bool canAdministrateBroker)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.ChangeUser, -1, userId, userName, canAdministrateBroker);
        }

        public void ChangeUserPassword(int userId, string oldPassword, string newPassword)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.ChangeUserPassword, -1, userId, oldPassword, newPassword);
        }

        public void DeleteUser(int userId)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.DeleteUser, -1, userId);
        }

        public UserData ReadUser(int userId)
        {
            checkConnection();

            // The reply handler converts the JSON result to UserData; a null result comes back as
            // null.
            return executeMethodCall<UserData>((int)NetworkStreamProcedureIds.ReadUser, -1, userId);
        }

        public PermissionData[] ReadUserPermissions(int userId)
        {
            checkConnection();

            return executeMethodCall<PermissionData[]>((int)NetworkStreamProcedureIds.ReadUserPermissions, -1, userId);
        }

        public UserData[] ReadUsers()
        {
            checkConnection();

            return executeMethodCall<UserData[]>((int)NetworkStreamProcedureIds.ReadUsers, -1);
        }

        public void CreateTenant(string tenantName)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.CreateTenant, -1, tenantName);
        }

        public void DeleteTenant(string tenantName)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.DeleteTenant, -1, tenantName);
        }

        public string[] ReadTenants()
        {
            checkConnection();

            return executeMethodCall<string[]>((int)NetworkStreamProcedureIds.ReadTenants, -1);
        }

        public PermissionData[] ReadTenantPermissions(string tenantName)
        {
            checkConnection();

            return executeMethodCall<PermissionData[]>((int)NetworkStreamProcedureIds.ReadTenantPermissions, -1, tenantName);
        }

        public void AddTenantPermission(string tenantName, int userId, long accessMask)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.AddTenantPermission, -1, tenantName, userId, accessMask);
        }

        public void DeleteTenantPermission(string tenantName, int userId, long accessMask)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.DeleteTenantPermission, -1, tenantName, userId, accessMask);
        }

        public IntervalCounterData[] ReadTenantStatistic(string tenantName)
        {
            checkConnection();

            return executeMethodCall<IntervalCounterData[]>((int)NetworkStreamProcedureIds.TenantStatistic, -1, tenantName);
        }

        public IntervalCounterData[] ReadQueueStatistic(string tenantName, string queueName)
        {
            checkConnection();

            // This reply carries its error at index 4 and the statistic at index 3, one slot
            // further than the tenant statistic.
            return executeMethodCall<IntervalCounterData[]>((int)NetworkStreamProcedureIds.QueueStatistic, -1, tenantName, queueName);
        }

        public void Connect(NetMQConnectionConfigurationData connectionConfiguration)
        {
            // There is no checkConnection here because this call is what sets isConnected, through
            // handleConnect; it waits up to 10 seconds.
            executeMethodCall((int)NetworkStreamProcedureIds.Connect, 10000, connectionConfiguration.Tenant, connectionConfiguration.UserName, connectionConfiguration.Password, connectionConfiguration.ClientName);
        }

        public void Close()
        {
            // Stopped first so that no keep-alive request starts while the connection is being
            // torn down.
            keepAliveTimer.Stop();

            closeCalls++;
            try
            {
                // Uses equality rather than >=, so the trace is logged each time the nesting depth
                // reaches exactly three.
                if (closeCalls == 3)
                    logDiagnostic?.Invoke($"Too many calls to method Close(): {new System.Diagnostics.StackTrace()}");

                logDiagnostic?.Invoke("Closing netMQ-Connection ...");

                // The Close request is sent only while connected; its 1 second wait and any
                // failure are logged and swallowed, so shutdown always continues.
                if (isConnected)
                {
                    try
                    {
                        executeMethodCall((int)NetworkStreamProcedureIds.Close, 1000);
                    }
                    catch (Exception e)
                    {
                        logDiagnostic?.Invoke("Failed to disconnect from broker: " + e.Message);
                    }

                    // Cleared even when the Close request failed.
                    isConnected = false;
                }

                logDiagnostic?.Invoke($"Cancelling {asyncMethodCalls.Count} method calls ...");

                // Takes a snapshot with ToArray because reply handlers may remove entries
                // concurrently. Each pending call gets an IOException and its event is set, so the
                // thread blocked in executeMethodCall wakes and throws that exception instead of
                // waiting out its timeout. Entries are not removed here.
                foreach (var asyncMethodCall in asyncMethodCalls.Values.ToArray())
                    try
                    {
                        asyncMethodCall.Exception = new System.IO.IOException("shutdown");
                        asyncMethodCall.FinishedEvent.Set();
                    }
                    catch
                    {
                    }

                logDiagnostic?.Invoke("Broker disconnected.");
            }
            finally
            {
                closeCalls--;
            }
        }

        public void CreateExchange(string exchangeName, bool autoDelete)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.CreateExchange, -1, exchangeName, autoDelete);
        }

        public void DeleteExchange(string exchangeName)
        {
            checkConnection();

            // Deleting an exchange or queue waits at most 5 seconds, not indefinitely, and then
            // throws TimeoutException.
            executeMethodCall((int)NetworkStreamProcedureIds.DeleteExchange, 5000, exchangeName);
        }

        public void CreateQueue(string queueName, int messageTimeToLive)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.CreateQueue, -1, queueName, messageTimeToLive);
        }

        public void DeleteQueue(string queueName)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.DeleteQueue, 5000, queueName);
        }

        public void Bind(string exchangeName, string queueName, string[] keys)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.Bind, -1, exchangeName, queueName, keys);
        }

        public void Unbind(string exchangeName, string queueName, string[] keys)
        {
            checkConnection();

            // Unbind and Unsubscribe wait only 1 second before throwing TimeoutException.
            executeMethodCall((int)NetworkStreamProcedureIds.Unbind, 1000, exchangeName, queueName, keys);
        }

        public IQueueSubscriber Subscribe(string queueName, Action<string, byte[]> messageProcessor, bool exclusive)
        {
            checkConnection();

            var clientSubscriberId = Interlocked.Increment(ref nextSubscriberId);

            // The processor is stored before the Subscribe request so that messages pushed right
            // after subscribing already find it; it stays registered even if the request then
            // throws.
            queueMessageProcessors[queueName] = messageProcessor;

            executeMethodCall((int)NetworkStreamProcedureIds.Subscribe, -1, queueName, clientSubscriberId, exclusive);

            // The handle keeps the client id so that Unsubscribe names the same subscription.
            return new QueueSubscriber(queueName, clientSubscriberId, this);
        }

        public void Unsubscribe(IQueueSubscriber queueSubscriber)
        {
            checkConnection();

            executeMethodCall((int)NetworkStreamProcedureIds.Unsubscribe, 1000, queueSubscriber.QueueName, queueSubscriber.ClientSubscriberId);
        }

        public long Publish(string exchangeOrQueueName, string key, byte[] data, int notifyFlags = 0,
            Action<long, int> notifyAction = null)
        {
            // When not connected, the notify callback receives (-1, 10) before the exception is
            // thrown.
            checkConnection(errorCode => notifyAction?.Invoke(-1, errorCode));

            // Message id and rpc id both come from nextId; with nextId at 4, the message gets 5
            // and the request gets 6.
            var messageId = Interlocked.Increment(ref nextId);

            // Registered before the request goes out so that an early publish notice finds its
            // context.
            if (notifyAction != null)
                messageNotifyContexts[messageId] = new MessageNotifyContext
                {
                    notifyAction = notifyAction,
                    notifyFlags = notifyFlags
                };

            var rpcId = Interlocked.Increment(ref nextId);

            // Unlike the other operations, Publish does not wait for a reply; outcomes arrive only
            // through notifyAction.
            procedureCallManager.StartRpc((int)NetworkStreamProcedureIds.Publish, rpcId, exchangeOrQueueName, messageId, key, data, notifyFlags);

            return messageId;
        }

        public bool HasConsumer(string exchangeOrQueueName, string key)
        {
            checkConnection();


            // Waits up to 1000000 ms; bool is a value type, so the reply value is passed through
            // without JSON conversion.
            return executeMethodCall<bool>((int)NetworkStreamProcedureIds.HasConsumer, 1000000, exchangeOrQueueName, key);
        }

        public void Dispose()
        {
            // Close runs first so that pending calls are released before the manager and timer are
            // disposed.
            Close();

            procedureCallManager?.Dispose();
            keepAliveTimer.Dispose();
        }

        #region RPC Handling

        private void handleConnect(object[] parameters)
        {
            try
            {
                // The connect reply carries the rpc id at index 0 and the error code at index 3.
                var rpcId = (long)parameters[0];
                var errorCode = Convert.ToInt32(parameters[3]);

                // A reply without a pending entry is logged and dropped.
                if (!asyncMethodCalls.TryRemove(rpcId, out var call))
                {
                    logDiagnostic?.Invoke($"No pending call for id {rpcId} found!");
                    return;
                }

                // Only a successful connect reply sets isConnected; a failure leaves the earlier
                // value in place.
                if (errorCode == BrokerErrorCodes.Success)
                {
                    // successfull
                    isConnected = true;

                    call.Exception = null;
                }
                else
                {
                    // failed
                    var errorText = $"RPC failed (connect method): {(BrokerErrorCodes.Names.TryGetValue(errorCode, out var errorCodeName) ? errorCodeName : errorCode.ToString())}";

                    call.Exception = new NetMQException(errorText, errorCode);
                    logDiagnostic?.Invoke(errorText);
                }

                call.Result = null;
                // Setting the event wakes the thread waiting in executeMethodCall, which then
                // throws call.Exception if it is set.
                call.FinishedEvent.Set();
            }
            catch (Exception e)
            {
                // Exceptions from a malformed reply are logged and not rethrown.
                logDiagnostic?.Invoke($"PANIC: handleConnect failed with error: {e}");
            }
        }

        /// <summary>
        /// Completes a pending call that returns no value: the error code is read from
        /// parameters[reasonIndex] and the result is left null.
        /// </summary>
        private void handleRemoteMethodCall(object[] parameters, int reasonIndex)
        {
            try
            {
                var rpcId = (long)parameters[0];
                var errorCode = Convert.ToInt32(parameters[reasonIndex]);

                if (!asyncMethodCalls.TryRemove(rpcId, out var call))
                {
                    logDiagnostic?.Invoke($"No pending call for id {rpcId} found!");
                    return;
                }

                if (errorCode != BrokerErrorCodes.Success)
                {
                    // failed
                    var errorText = $"RPC failed (remote procedure): {(BrokerErrorCodes.Names.TryGetValue(errorCode, out var errorCodeName) ? errorCodeName : errorCode.ToString())}";

                    call.Exception = new NetMQException(errorText, errorCode);
                    logDiagnostic?.Invoke(errorText);
                }
                else
                {
                    // successfull
                    call.Exception = null;
                }

                call.Result = null;
                call.FinishedEvent.Set();
            }
            catch (Exception e)
            {
                logDiagnostic?.Invoke($"PANIC: handleConnect failed with error: {e}");
            }
        }

        /// <summary>
        /// Works like the plain variant but also fills call.Result from parameters[resultIndex] for
        /// executeMethodCall&lt;T&gt; to cast.
        /// </summary>
        private void handleRemoteMethodCall<TResult>(object[] parameters, int reasonIndex, int resultIndex)
        {
            try
            {
                var rpcId = (long)parameters[0];
                var errorCode = Convert.ToInt32(parameters[reasonIndex]);

                if (!asyncMethodCalls.TryRemove(rpcId, out var call))
                {
                    logDiagnostic?.Invoke($"No pending call for id {rpcId} found!");
                    return;
                }

                if (errorCode != BrokerErrorCodes.Success)
                {
                    // failed
                    var errorText = $"RPC failed (remote function): {(BrokerErrorCodes.Names.TryGetValue(errorCode, out var errorCodeName) ? errorCodeName : errorCode.ToString())}";

                    call.Exception = new NetMQException(errorText, errorCode);
                    logDiagnostic?.Invoke(errorText);
                }
                else
                {
                    // successfull
                    call.Exception = null;
                }

                // Value types are taken as they arrive, while reference types arrive as JSON
                // tokens and are converted with Json.NET ToObject; a null slot stays null. The
                // result is set even when the error code reports failure, but the caller throws
                // before reading it.
                call.Result = typeof(TResult).IsValueType
                    ? parameters[resultIndex]
                    : parameters[resultIndex] != null ? (object)((JToken)parameters[resultIndex]).ToObject<TResult>() : null;

                call.FinishedEvent.Set();
            }
            catch (Exception e)
            {
                logDiagnostic?.Invoke($"PANIC: handleConnect failed with error: {e}");
            }
        }

        /// <summary>
        /// Fires notifyAction once enough publish notices have come in to reach queueReceiverCount,
        /// counted in publishedCount. The callback runs on a task and its exceptions are swallowed.
        /// </summary>
        private void handleMessagePublished(object[] parameters)
        {
            // The notice layout is message id, receiver count, then notify code.
            var messageId = (long)parameters[0];
            var queueReceiverCount = Convert.ToInt32(parameters[1]);
            var notifyCode = Convert.ToInt32(parameters[2]);

            // Messages published without a notifyAction have no context and are ignored.
            if (!messageNotifyContexts.TryGetValue(messageId, out var messageNotifyContext))
                return;

            // The context is passed as task state, so the task keeps working with it even after it
            // is removed from the dictionary below.
            new System.Threading.Tasks.Task(state =>
            {
                var context = (MessageNotifyContext)state;

                if (Interlocked.Increment(ref context.publishedCount) >= queueReceiverCount)
                {
                    try
                    {
                        context.notifyAction(messageId, notifyCode);
                    }
                    catch
                    {
                    }
                }
            }, messageNotifyContext).Start();

            // When neither Processed nor Delivered was requested, no further notice is awaited, so
            // the context is dropped right after this publish notice.
            if ((messageNotifyContext.notifyFlags & (NotifyFlags.Processed | NotifyFlags.Delivered)) == 0)
                messageNotifyContexts.TryRemove(messageId, out _);
        }

        private void handleMessageProcessing(object[] parameters)
        {
            var queueName = (string)parameters[0];
            // The message arrives as a JSON token converted to MessageData; a null result drops it
            // without any acknowledgement.
            var messageData = ((JToken)parameters[1]).ToObject<MessageData>();

            if (messageData == null)
            {
                // invalid message data!
                return;
            }

            // Delivered is acknowledged to the broker before the processor lookup, so it is sent
            // even when no processor is registered for the queue; the sender's message id takes
            // the rpc-id position.
            procedureCallManager.StartRpc((int)NetworkStreamProcedureIds.Delivered, messageData.SendingClientMessageId, messageData.QueueReceiverCount);

            if (queueMessageProcessors.TryGetValue(queueName, out var messageProcessor))
            {
                // start the message process in a task     
                new System.Threading.Tasks.Task(m =>
                {
                    var data = (MessageData)m;

                    try
                    {
                        messageProcessor(data.Key, data.Data);

                        procedureCallManager.StartRpc((int)NetworkStreamProcedureIds.Processed, data.SendingClientMessageId, data.QueueReceiverCount, queueName, null);
                    }
                    catch (Exception closureEx)
                    {
                        procedureCallManager.StartRpc((int)NetworkStreamProcedureIds.Processed, data.SendingClientMessageId, data.QueueReceiverCount, queueName, closureEx.Message);

                        logDiagnostic?.Invoke($"MessageProcess: processor failed for queue {queueName} with error: {closureEx}");
                        Console.WriteLine($"MessageProcess: processor failed for queue {queueName} with error: {closureEx}");
                    }
                }, messageData).Start();
            }
            else
            {
                // Without a processor the message is only logged, and no Processed acknowledgement
                // is sent.
                logDiagnostic?.Invoke($"MessageProcess: missing processor for queue {queueName}!");
                Console.WriteLine($"MessageProcess: missing processor for queue {queueName}!");
            }
        }

        private void handleMessageDelivered(object[] parameters)
        {
            // The notice layout is message id, receiver count, then error code, where 0 means
            // delivered.
            var messageId = (long)parameters[0];
            var queueReceiverCount = Convert.ToInt32(parameters[1]);
            var errorCode = Convert.ToInt32(parameters[2]);

            if (errorCode == 0)
            {
                if (messageNotifyContexts.TryGetValue(messageId, out var messageNotifyContext))
                {
                    // Using == rather than >= makes the Success callback fire exactly once, when
                    // the count reaches the receiver count; with 3 receivers, that happens on the
                    // third notice.
                    if (Interlocked.Increment(ref messageNotifyContext.deliveredCount) == queueReceiverCount)
                        messageNotifyContext.notifyAction(messageId, BrokerErrorCodes.Success);

                    // The context is kept only if a Processed notice is still wanted.
                    if ((messageNotifyContext.notifyFlags & NotifyFlags.Processed) == 0)
                        messageNotifyContexts.TryRemove(messageId, out _);
                }
            }
            // message lost
            else if (messageNotifyContexts.TryRemove(messageId, out var messageNotifyContext))
                messageNotifyContext.notifyAction(messageId, errorCode);
        }

        private void handleMessageProcessed(object[] parameters)
        {
            // The notice layout is message id, receiver count, then a string at index 2.
            var messageId = (long)parameters[0];
            var queueReceiverCount = Convert.ToInt32(parameters[1]);
            var queueName = (string)parameters[2];

            if (messageNotifyContexts.TryGetValue(messageId, out var messageNotifyContext))
            {
                // Processed notices also advance deliveredCount and can fire the Success callback
                // when it reaches the receiver count.
                if (Interlocked.Increment(ref messageNotifyContext.deliveredCount) == queueReceiverCount)
                    messageNotifyContext.notifyAction(messageId, BrokerErrorCodes.Success);

                // A non-empty string at index 2 ends tracking immediately; otherwise
                // processedCount must reach the receiver count. With 2 receivers and an empty
                // string, the first notice leaves the context in place, and the second removes it
                // and calls notifyAction with code 1.
                if (!string.IsNullOrEmpty(queueName) || Interlocked.Increment(ref messageNotifyContext.processedCount) >= queueReceiverCount)
                {
                    messageNotifyContexts.TryRemove(messageId, out _);

                    messageNotifyContext.notifyAction(messageId, 1);
                }
            }
        }

        #endregion

        #region Call Handling

        /// <summary>
        /// Guards every public operation other than Connect, Close and Dispose; 10 is the error
        /// code passed both to the optional callback and to the thrown NetMQException.
        /// </summary>
        private void checkConnection(Action<int> notifyAction = null)
        {
            if (!isConnected)
            {
                notifyAction?.Invoke(10);

                var exception = new NetMQException("Tenant not connected", 10);
                logDiagnostic?.Invoke(exception.ToString());
                throw exception;
            }
        }

        /// <summary>
        /// Sends one request and blocks the calling thread until its reply handler sets
        /// FinishedEvent, Close cancels the call, or waitTimeout milliseconds pass.
        /// </summary>
        private void executeMethodCall(int procedureId, int waitTimeout, params object[] parameters)
        {
            using (var call = new AsyncMethodCall())
            {
                var rpcId = Interlocked.Increment(ref nextId);
                // Registered before StartRpc so that a reply arriving immediately finds its entry.
                asyncMethodCalls[rpcId] = call;

                // The rpc id is prepended to the arguments, so DeleteUser(7) sends [rpcId, 7] and
                // the reply handler reads the same id from index 0.
                var rpcParameters = new List<object>(parameters.Length + 1)
                {
                    rpcId
                };
                rpcParameters.AddRange(parameters);

                procedureCallManager.StartRpc(procedureId, rpcParameters.ToArray());

                // wait for completion
                if (!call.FinishedEvent.WaitOne(waitTimeout))
                    call.Exception = new TimeoutException();

                if (call.Exception != null)
                    throw call.Exception;
            }
        }

        /// <summary>
        /// This generic variant casts the stored result to T after a successful wait, so the reply
        /// handler's TResult must match T.
        /// </summary>
        private T executeMethodCall<T>(int procedureId, int waitTimeout, params object[] parameters)
        {
            using (var call = new AsyncMethodCall())
            {
                var rpcId = Interlocked.Increment(ref nextId);
                asyncMethodCalls[rpcId] = call;

                var rpcParameters = new List<object>(parameters.Length + 1)
                {
                    rpcId
                };
                rpcParameters.AddRange(parameters);

                procedureCallManager.StartRpc(procedureId, rpcParameters.ToArray());

                // wait for completion
                if (!call.FinishedEvent.WaitOne(waitTimeout))
                    call.Exception = new TimeoutException();

                if (call.Exception != null)
                    throw call.Exception;

                return (T)call.Result;
            }
        }

        #endregion

        #region Nested type: MessageNotifyContext

        /// <summary>
        /// Holds per-message counters for the notice handlers; they are fields rather than
        /// properties so they can be passed by ref to Interlocked.
        /// </summary>
        private sealed class MessageNotifyContext
        {
            public int deliveredCount;
            public Action<long, int> notifyAction;
            /// <summary>
            /// A bit mask tested against NotifyFlags.Delivered and NotifyFlags.Processed.
            /// </summary>
            public int notifyFlags;
            public int processedCount;
            public int publishedCount;
        }

        #endregion
    }

    /// <summary>
    /// A handle returned by Subscribe; disposing it unsubscribes through the owning INetMQ.
    /// </summary>
    public sealed class QueueSubscriber : IQueueSubscriber, IDisposable
    {
        private readonly INetMQ netMQ;

        public QueueSubscriber(string queueName, int clientSubscriberId, INetMQ netMQ)
        {
            this.netMQ = netMQ;
            QueueName = queueName;
            ClientSubscriberId = clientSubscriberId;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A negative id marks a handle that has already unsubscribed, so a repeated Dispose
            // sends nothing.
            if (ClientSubscriberId >= 0)
                Unsubscribe();
        }

        #endregion

        #region IQueueSubscriber Members

        public string QueueName { get; }

        public int ClientSubscriberId { get; private set; }

        public void Unsubscribe()
        {
            netMQ.Unsubscribe(this);
            // Set only after the remote call returns, so a failed Unsubscribe leaves the handle
            // able to try again.
            ClientSubscriberId = -1;
        }

        #endregion
    }
}
