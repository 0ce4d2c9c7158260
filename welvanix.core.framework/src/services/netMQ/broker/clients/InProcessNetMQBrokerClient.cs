/*
 * Base for a client that works with an INetMQBroker in the same process: the broker calls back the
 * INetMQBrokerClient methods here to finish pending requests and to hand out queue messages.
 * Request callbacks remove the pending AsyncMethodCall for their methodCallId from
 * asyncMethodCalls, store a result or an exception on it, and set its FinishedEvent so a waiting
 * thread can continue. Message callbacks use messageNotifyContexts to count deliveries and
 * processing per receiver before calling the sender's notify action, processingMessages to find
 * queue names for statistics, and queueMessageProcessors to run a per-queue handler on a new Task.
 * Keep-alive is not used: NeedsKeepAliveCheck is false and both keep-alive callbacks throw.
 */
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.messaging;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.clients;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace welvanix.core.framework.services.netMQ.broker.clients
{
    public abstract class InProcessNetMQBrokerClient :
        INetMQBrokerClient, IDisposable
    {
        #region Fields

        /// <summary>
        /// Pending request calls keyed by methodCallId. Every completion path uses TryRemove, so
        /// only the first callback for an id completes it; a repeated callback finds no entry and
        /// only logs.
        /// </summary>
        protected readonly ConcurrentDictionary<long, AsyncMethodCall> asyncMethodCalls =
            new ConcurrentDictionary<long, AsyncMethodCall>();

        /// <summary>
        /// Used only for its Statistics counters and for MessageFinished once a handler has run.
        /// </summary>
        protected readonly INetMQBroker broker;
        /// <summary>
        /// Keyed by the sender's client message id. An entry stays through delivery counting and is
        /// removed when processing finishes or delivery fails.
        /// </summary>
        protected readonly ConcurrentDictionary<long, MessageNotifyContext> messageNotifyContexts =
            new ConcurrentDictionary<long, MessageNotifyContext>();
        /// <summary>
        /// Keyed by the sending client message id; here it only supplies the queue name for
        /// statistics keys and is cleared by MessageNotDelivered and MessageProcessed.
        /// </summary>
        protected readonly ConcurrentDictionary<long, MessageProcessingContext> processingMessages =
            new ConcurrentDictionary<long, MessageProcessingContext>();
        /// <summary>
        /// Queue name to the handler that receives each message's key and data; the fields are
        /// protected so subclasses can fill them.
        /// </summary>
        protected readonly ConcurrentDictionary<string, Action<string, byte[]>> queueMessageProcessors =
            new ConcurrentDictionary<string, Action<string, byte[]>>();

       #endregion

        #region Constructors

        /// <summary>
        /// The broker is stored without a null check; Tenant, ClientName and UserId keep their
        /// defaults until set.
        /// </summary>
        protected InProcessNetMQBrokerClient(INetMQBroker broker)
        {
            this.broker = broker;
        }

        #endregion

        #region Methods

        public abstract void Dispose();

        #region Helpers

        /// <summary>
        /// Returns whether the call was pending; no caller in this class reads the result. An
        /// unknown id writes the id and the current stack trace to the console instead of throwing.
        /// </summary>
        private bool succeededMethodCallReturn(long methodCallId)
        {
            if (asyncMethodCalls.TryRemove(methodCallId, out var asyncMethodCall))
            {
                asyncMethodCall.FinishedEvent.Set();
                return true;
            }
            else
            {
                Console.WriteLine($"succeededMethodCallReturn({methodCallId}): unknown methodCallId" +
                    $"{Environment.NewLine}{new System.Diagnostics.StackTrace()}");
                return false;
            }
        }

        /// <summary>
        /// Result is stored before the event is set, so a thread woken by FinishedEvent already
        /// sees it. The waiter gets the value typed as T, for example UserData or string[].
        /// </summary>
        private void succeededMethodCallReturn<T>(long methodCallId, T result)
        {
            if (asyncMethodCalls.TryRemove(methodCallId, out var asyncMethodCall))
            {
                asyncMethodCall.Result = result;
                asyncMethodCall.FinishedEvent.Set();
            }
            else
            {
                Console.WriteLine($"succeededMethodCallReturn<{typeof(T)}>({methodCallId}): unknown methodCallId" +
                    $"{Environment.NewLine}{new System.Diagnostics.StackTrace()}");
            }
        }

        /// <summary>
        /// Same order as the success path: the exception is stored first, then the event is set, so
        /// the woken waiter can find and rethrow it.
        /// </summary>
        private void failedMethodCallReturn(long methodCallId, Exception exception)
        {
            if (asyncMethodCalls.TryRemove(methodCallId, out var asyncMethodCall))
            {
                asyncMethodCall.Exception = exception;
                asyncMethodCall.FinishedEvent.Set();
            }
            else
            {
                Console.WriteLine($"failedMethodCallReturn({methodCallId}): unknown methodCallId" +
                    $"{Environment.NewLine}{new System.Diagnostics.StackTrace()}");
            }
        }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Used as the prefix in statistics keys of the form Tenant + "/" + queueName; a null
        /// Tenant concatenates as empty, giving "/queueName".
        /// </summary>
        public string Tenant { get; protected set; }

        public string ClientName { get; protected set; }

        /// <summary>
        /// Set by ConnectionEstablished from the broker's answer.
        /// </summary>
        public int UserId { get; protected set; }

        #endregion

        #region INetMQBrokerClient implementation

        /// <summary>
        /// Always false, matching ConnectionKeptAlive and ConnectionNotKeptAlive, which throw.
        /// </summary>
        public bool NeedsKeepAliveCheck => false;

        #region Users

        /// <summary>
        /// User callbacks come in pairs: the success form completes the pending call, the failure
        /// form fails it with a NetMQException carrying the broker's reason code. The name and id
        /// arguments are not used.
        /// </summary>
        public void UserCreated(long methodCallId, string userName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        /// <summary>
        /// The reason code is passed through unchanged inside the exception; nothing here
        /// translates it.
        /// </summary>
        public void UserNotCreated(long methodCallId, string userName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User not created", reason));
        }

        public void UserChanged(long methodCallId, int userId)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void UserNotChanged(long methodCallId, int userId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User not changed", reason));
        }

        public void UserPasswordChanged(long methodCallId, int userId)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void UserPasswordNotChanged(long methodCallId, int userId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User password not changed", reason));
        }

        public void UserDeleted(long methodCallId, int userId)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void UserNotDeleted(long methodCallId, int userId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User not deleted", reason));
        }

        /// <summary>
        /// The waiter reads Result as the UserData given here.
        /// </summary>
        public void UserRead(long methodCallId, int userId, UserData user)
        {
            succeededMethodCallReturn(methodCallId, user);
        }

        public void UserNotRead(long methodCallId, int userId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User not read", reason));
        }

        /// <summary>
        /// Completes the call with the permissions array as its result, which may be empty.
        /// </summary>
        public void UserPermissionsRead(long methodCallId, int userId, PermissionData[] permissions)
        {
            succeededMethodCallReturn(methodCallId, permissions);
        }

        public void UserPermissionsNotRead(long methodCallId, int userId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"User permissions not read", reason));
        }

        /// <summary>
        /// Completes the call with the whole UserData array as its result.
        /// </summary>
        public void UsersRead(long methodCallId, UserData[] users)
        {
            succeededMethodCallReturn(methodCallId, users);
        }

        public void UsersNotRead(long methodCallId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Users not read", reason));
        }

        #endregion

        #region Tenants

        /// <summary>
        /// Tenant callbacks follow the same success/failure pattern; tenantName is only an argument
        /// and is not used.
        /// </summary>
        public void TenantCreated(long methodCallId, string tenantName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void TenantNotCreated(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenant not created", reason));
        }

        public void TenantDeleted(long methodCallId, string tenantName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void TenantNotDeleted(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenant not deleted", reason));
        }

        /// <summary>
        /// The result is the array of tenant names.
        /// </summary>
        public void TenantsRead(long methodCallId, string[] tenantNames)
        {
            succeededMethodCallReturn(methodCallId, tenantNames);
        }

        public void TenantsNotRead(long methodCallId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenants not read", reason));
        }

        public void TenantPermissionsRead(long methodCallId, string tenantName, PermissionData[] permissions)
        {
            succeededMethodCallReturn(methodCallId, permissions);
        }

        public void TenantPermissionsNotRead(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenant permissions not read", reason));
        }

        public void TenantPermissionAdded(long methodCallId, string tenantName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void TenantPermissionNotAdded(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenant permission not added", reason));
        }

        public void TenantPermissionDeleted(long methodCallId, string tenantName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void TenantPermissionNotDeleted(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Tenant permission not deleted", reason));
        }

        #endregion

        #region Connections

        /// <summary>
        /// Removes the pending call itself so UserId can be set before FinishedEvent; the waiter
        /// thus sees the new UserId. accessMask is ignored. On an unknown id the else branch calls
        /// succeededMethodCallReturn, which finds nothing and logs.
        /// </summary>
        public void ConnectionEstablished(long methodCallId, int userId, long accessMask)
        {
            if (asyncMethodCalls.TryRemove(methodCallId, out var asyncMethodCall))
            {
                UserId = userId;
                asyncMethodCall.FinishedEvent.Set();
            }
            else
                succeededMethodCallReturn(methodCallId);
        }

        public void ConnectionRejected(long methodCallId, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Connection rejected", reason));
        }

        /// <summary>
        /// Throws NotSupportedException to whoever calls it, since keep-alive checks are off for
        /// this client.
        /// </summary>
        public void ConnectionKeptAlive(long methodCallId)
        {
            throw new NotSupportedException();
        }

        public void ConnectionNotKeptAlive(long methodCallId, int reason)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes the pending call as a success; the close reason is not passed on.
        /// </summary>
        public void ConnectionClosed(long methodCallId, int reason)
        {
            succeededMethodCallReturn(methodCallId);
        }

        #endregion

        #region Exchanges

        /// <summary>
        /// Exchange callbacks complete or fail the pending call; exchangeName is ignored.
        /// </summary>
        public void ExchangeCreated(long methodCallId, string exchangeName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void ExchangeNotCreated(long methodCallId, string exchangeName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Exchange not created", reason));
        }

        public void ExchangeDeleted(long methodCallId, string exchangeName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void ExchangeNotDeleted(long methodCallId, string exchangeName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Exchange not deleted", reason));
        }

        #endregion

        #region Queues

        /// <summary>
        /// Queue callbacks follow the same pattern; only the create, subscribe and unsubscribe
        /// failures put the queue name in the exception text.
        /// </summary>
        public void QueueCreated(long methodCallId, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotCreated(long methodCallId, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue {queueName} not created", reason));
        }

        public void QueueSubscribed(long methodCallId, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotSubscribed(long methodCallId, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue {queueName} not subscribed", reason));
        }

        public void QueueUnsubscribed(long methodCallId, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotUnsubscribed(long methodCallId, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue {queueName} not unsubscribed", reason));
        }

        public void QueueDeleted(long methodCallId, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotDeleted(long methodCallId, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue not deleted", reason));
        }

        public void QueueBound(long methodCallId, string exchangeName, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotBound(long methodCallId, string exchangeName, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue not bound", reason));
        }

        public void QueueUnbound(long methodCallId, string exchangeName, string queueName)
        {
            succeededMethodCallReturn(methodCallId);
        }

        public void QueueNotUnbound(long methodCallId, string exchangeName, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Queue not unbound", reason));
        }

        /// <summary>
        /// Completes the call with the bool true; reason is ignored on this path.
        /// </summary>
        public void ReceiverIsAvailable(long methodCallId, int reason)
        {
            succeededMethodCallReturn(methodCallId, true);
        }

        /// <summary>
        /// Reason 0 counts as a normal answer: the call completes with Result false. Any other
        /// reason fails it, for example reason 5 gives a NetMQException with code 5.
        /// </summary>
        public void ReceiverIsNotAvailable(long methodCallId, int reason)
        {
            if (reason == 0)
                succeededMethodCallReturn(methodCallId, false);
            else
                failedMethodCallReturn(methodCallId,
                    new NetMQException("Receiver not available", reason));
        }

        #endregion

        #region Messages

        /// <summary>
        /// Uses TryGetValue, not TryRemove, because MessageProcessed still needs the context later.
        /// The work runs on a new Task that gets the context as state.
        /// </summary>
        public void MessageDelivered(long clientMessageId, int queueReceiverCount)
        {
            if (messageNotifyContexts.TryGetValue(clientMessageId, out var notifyContext))
                new Task(c =>
                {
                    var context = (MessageNotifyContext)c;

                    // The statistics lookup uses the context's messageId, not clientMessageId.
                    processingMessages.TryGetValue(context.messageId, out var processingContext);
                    if (processingContext is object)
                        broker.Statistics?.NextNotified(Tenant + "/" + processingContext.queueName);

                    // Each delivery increments the counter, and only the call that makes it
                    // exactly queueReceiverCount notifies, with code 0. With 3 receivers, calls
                    // one and two do nothing and call three notifies. If queueReceiverCount is 0
                    // or less, the counter starts at 1 and never matches.
                    if (System.Threading.Interlocked.Increment(ref context.deliveredCount) == queueReceiverCount)
                    {
                        // Exceptions from the notify action are caught and logged so the Task does
                        // not end faulted.
                        try
                        {
                            context.notifyAction(clientMessageId, 0);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }, notifyContext).Start();
        }

        /// <summary>
        /// Removing the context first keeps later delivery or processing callbacks for this id from
        /// counting or notifying. The notify action gets the broker's reason instead of 0 or 1.
        /// </summary>
        public void MessageNotDelivered(long clientMessageId, int reason)
        {
            if (messageNotifyContexts.TryRemove(clientMessageId, out var notifyContext))
                new Task(c =>
                {
                    var context = (MessageNotifyContext)c;
                    try
                    {
                        context.notifyAction(clientMessageId, reason);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }, notifyContext).Start();

            // Runs whether or not a notify context existed, so the processing entry is cleared in
            // either case.
            processingMessages.TryRemove(clientMessageId, out var processingContext);
        }

        /// <summary>
        /// Runs on the receiving client. Statistics and the Delivered notice are handled
        /// synchronously, before the handler starts, so delivery is reported when the message
        /// arrives, not after processing.
        /// </summary>
        public void MessageProcess(string queueName, MessageData message)
        {
            processingMessages.TryGetValue(message.SendingClientMessageId, out var processingContext);
            if (processingContext is object)
                broker.Statistics?.NextNotified(Tenant + "/" + processingContext.queueName);

            // The sending client, another INetMQBrokerClient, gets the callback directly, with the
            // receiver count that the broker put on the message.
            if ((message.NotifyFlags & NotifyFlags.Delivered) != 0)
                message.SendingClient.MessageDelivered(message.SendingClientMessageId, message.QueueReceiverCount);

            // If no handler is registered for the queue, the message is only logged.
            if (queueMessageProcessors.TryGetValue(queueName, out var messageProcessor))
            {
                new Task(() =>
                {
                    try
                    {
                        // On success the Processed notice carries a null error; on failure it
                        // carries e.Message. Both are sent only when the sender asked for
                        // Processed.
                        messageProcessor(message.Key, message.Data);

                        if ((message.NotifyFlags & NotifyFlags.Processed) != 0)
                            message.SendingClient.MessageProcessed(message.SendingClientMessageId, message.QueueReceiverCount, null);
                    }
                    catch (Exception e)
                    {
                        if ((message.NotifyFlags & NotifyFlags.Processed) != 0)
                            message.SendingClient.MessageProcessed(
                                message.SendingClientMessageId,
                                message.QueueReceiverCount, e.Message);

                            // This log line runs for every exception, whatever the flags.
                            Console.WriteLine(e);
                    }
                    finally
                    {
                            // A second statistics tick is counted only for messages that also
                            // asked for Processed.
                            if (processingContext is object && (message.NotifyFlags & NotifyFlags.Processed) != 0)
                                broker.Statistics?.NextNotified(Tenant + "/" + processingContext.queueName);

                        // In finally, so the broker is told the handler finished whether it
                        // succeeded or threw, after any Processed notice has been sent.
                        broker.MessageFinished(this, queueName, message.SendingClientMessageId);
                    }
                }).Start();
            }
            else
                Console.WriteLine($"MessageProcess: missing processor for queue {queueName}!");
        }

        /// <summary>
        /// Runs on the sending client. It increments the same deliveredCount as MessageDelivered
        /// and notifies with code 0 on the exact match to queueReceiverCount, then tracks
        /// completion separately in processedCount.
        /// </summary>
        public void MessageProcessed(long clientMessageId, int queueReceiverCount, string error)
        {
            if (messageNotifyContexts.TryGetValue(clientMessageId, out var notifyContext))
            {
                if (System.Threading.Interlocked.Increment(ref notifyContext.deliveredCount) == queueReceiverCount)
                {
                    new Task(c =>
                    {
                        var context = (MessageNotifyContext)c;
                        try
                        {
                            context.notifyAction(clientMessageId, 0);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }, notifyContext).Start();
                }

                // The || short-circuits, so an error skips the processedCount increment. With 2
                // receivers and no errors, the first call reaches 1 and does nothing, the second
                // reaches 2 and triggers. An error on the first call triggers at once, and the
                // second call then finds no context.
                if (!string.IsNullOrEmpty(error) ||
                    System.Threading.Interlocked.Increment(ref notifyContext.processedCount) >= queueReceiverCount)
                {
                    // Removal uses the context's messageId while the lookup used clientMessageId.
                    messageNotifyContexts.TryRemove(notifyContext.messageId, out _);
                    // Code 1 marks processing done for this message. It runs on its own Task, so
                    // its order against the code 0 Task above is not fixed.
                    new Task(c =>
                    {
                        var context = (MessageNotifyContext)c;
                        try
                        {
                            context.notifyAction(clientMessageId, 1);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }, notifyContext).Start();
                }
            }
            // Cleared on every call, even when no notify context was found.
            processingMessages.TryRemove(clientMessageId, out _);
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Statistic callbacks return the IntervalCounterData array as the result; tenant and queue
        /// names are ignored.
        /// </summary>
        public void TenantStatisticRead(long methodCallId, string tenantName, IntervalCounterData[] intervalCounters)
        {
           succeededMethodCallReturn(methodCallId, intervalCounters);
        }

        public void TenantStatisticNotRead(long methodCallId, string tenantName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Statistic not read", reason));
        }

        public void QueueStatisticRead(long methodCallId, string tenantName, string queueName, IntervalCounterData[] intervalCounters)
        {
            succeededMethodCallReturn(methodCallId, intervalCounters);
        }

        /// <summary>
        /// The tenant and queue variants both use the message "Statistic not read", so only the
        /// reason code tells them apart.
        /// </summary>
        public void QueueStatisticNotRead(long methodCallId, string tenantName, string queueName, int reason)
        {
            failedMethodCallReturn(methodCallId,
                new NetMQException($"Statistic not read", reason));
        }

        #endregion

        #endregion

        #region Inner type: MessageNotifyContext

        /// <summary>
        /// Counters are public fields, not properties, so Interlocked.Increment can take them by
        /// ref while callbacks run on several tasks at once. messageId is the key for the
        /// processingMessages lookup and for removal.
        /// </summary>
        protected sealed class MessageNotifyContext
        {
            public int deliveredCount;
            public long messageId;
            public Action<long, int> notifyAction;
            public int notifyFlags;
            public int processedCount;
        }

        #endregion

        #region Inner type: MessageProcessingContext

        /// <summary>
        /// In this class only queueName is read, to build the Tenant + "/" + queueName statistics
        /// key.
        /// </summary>
        protected sealed class MessageProcessingContext
        {
            public MessageData message;
            public string queueName;
        }

        #endregion
    }
}
