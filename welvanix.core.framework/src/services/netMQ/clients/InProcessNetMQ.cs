/*
 * Provides user, tenant, permission, statistics, exchange, queue, subscription and publishing
 * operations against a broker object in the same process, with most state coming from
 * InProcessNetMQBrokerClient. Every operation except Connect and Close first requires Connect to
 * have set Tenant. Then it goes through executeMethodCall: a fresh id is taken, an AsyncMethodCall
 * is registered under it in the inherited asyncMethodCalls map, and the broker method is given
 * this client and the id. The thread then blocks until that call's FinishedEvent is set,
 * rethrowing its Exception or returning its Result. Publish does not block; it hands the message
 * to the broker and returns its id at once.
 */
using System;
using System.Threading;


using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.services.netMQ.broker.clients;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.messaging;


namespace welvanix.core.framework.services.netMQ.clients
{


public sealed class InProcessNetMQ
    : InProcessNetMQBrokerClient
    , INetMQ
{
//*************************************************************************************************
    // Constructor
    public InProcessNetMQ(INetMQBroker broker, string name = null)
        :   base(broker)
    //********************************************************************************************
    {
    // The name is used only by ToString; when it is null, ToString falls back to the base
    // implementation.
    this.name = name;
    }


    // Create user
    public void CreateUser(string userName, string password)
    //********************************************************************************************
    {
        // Throws NetMQException with code 10 before anything reaches the broker when Tenant is
        // still null.
        this.checkConnection();

        // The lambda receives the id that executeMethodCall allocated and registered. This thread
        // stays blocked until that id's FinishedEvent is set, and any Exception stored on the call
        // is rethrown here.
        this.executeMethodCall(methodCallId => this.broker.UserCreate(this, methodCallId, userName, password));
    }


    // Change user
    public void ChangeUser(int userId, string userName, bool canAdministrateBroker)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.UserChange(this, methodCallId, userId, userName, canAdministrateBroker));
    }


    // Change user password
    public void ChangeUserPassword(int userId, string oldPassword, string newPassword)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.UserPasswordChange(this, methodCallId, userId, oldPassword, newPassword));
    }


    // Delete user
    public void DeleteUser(int userId)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.UserDelete(this, methodCallId, userId));
    }


    // Read user data
    public UserData ReadUser(int userId)
    //********************************************************************************************
    {
        this.checkConnection();

        // The stored Result is cast to UserData: null passes through as null, and an object of
        // another type raises InvalidCastException.
        return this.executeMethodCall<UserData>(methodCallId => this.broker.UserRead(this, methodCallId, userId));
    }


    // Read user permissions
    public PermissionData[] ReadUserPermissions(int userId)
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<PermissionData[]>(methodCallId => this.broker.UserPermissionsRead(this, methodCallId, userId));
    }


    // Read users
    public UserData[] ReadUsers()
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<UserData[]>(methodCallId => this.broker.UsersRead(this, methodCallId));
    }


    // Create tenant
    public void CreateTenant(string tenantName)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.TenantCreate(this, methodCallId, tenantName));
    }


    // Delete tenant
    public void DeleteTenant(string tenantName)
    //********************************************************************************************
    {    
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.TenantDelete(this, methodCallId, tenantName));
    }


    // Read tenants
    public string[] ReadTenants()
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<string[]>(methodCallId => this.broker.TenantsRead(this, methodCallId));
    }



    // Read tenant permissons
    public PermissionData[] ReadTenantPermissions(string tenantName)
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<PermissionData[]>(methodCallId => this.broker.TenantPermissionsRead(this, methodCallId, tenantName));
    }


    // Add tenant permissions
    public void AddTenantPermission(string tenantName, int userId, long accessMask)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.TenantPermissionAdd(this, methodCallId, tenantName, userId, accessMask));
    }


    // Delete tenant permissions
    public void DeleteTenantPermission(string tenantName, int userId, long accessMask)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.TenantPermissionDelete(this, methodCallId, tenantName, userId, accessMask));
    }


    // Read tenant interval counters
    public IntervalCounterData[] ReadTenantStatistic(string tenantName)
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<IntervalCounterData[]>(methodCallId => this.broker.TenantStatisticRead(this, methodCallId, tenantName));
    }


    // Read queue interval counters
    public IntervalCounterData[] ReadQueueStatistic(string tenantName, string queueName)
    //********************************************************************************************
    {
        this.checkConnection();

        return this.executeMethodCall<IntervalCounterData[]>(methodCallId => this.broker.QueueStatisticRead(this, methodCallId, tenantName, queueName));
    }


    // Connect
    public void Connect(NetMQConnectionConfigurationData connectionConfiguration)
    //********************************************************************************************
    {
    // Tenant and ClientName are assigned before the broker is asked; Tenant being non-null is what
    // checkConnection and Close test.
    this.Tenant = connectionConfiguration.Tenant;
    this.ClientName = connectionConfiguration.ClientName;

        // Connect skips checkConnection because no tenant is set yet, but it still waits for the
        // broker's answer like the other calls.
        this.executeMethodCall(methodCallId => this.broker.ConnectionEstablish(this, methodCallId, connectionConfiguration.Tenant, connectionConfiguration.UserName, connectionConfiguration.Password));
    }


    // Disconnect
    public void Close()
    //********************************************************************************************
    {
        // ConnectionClose is sent at most once per instance, and only after Connect has set
        // Tenant. isClosing is set before the blocking call, so a repeated Close or Dispose
        // returns without contacting the broker.
        if (!this.isClosing && (this.Tenant != null))
        {
        this.isClosing = true;

            this.executeMethodCall(methodCallId => this.broker.ConnectionClose(this, methodCallId));
        }
    }


    // Create exchange
    public void CreateExchange(string exchangeName, bool autoDelete)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.ExchangeCreate(this, methodCallId, exchangeName, autoDelete));
    }


    // Delete exchange
    public void DeleteExchange(string exchangeName)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.ExchangeDelete(this, methodCallId, exchangeName));
    }


    // Create queue
    public void CreateQueue(string queueName, int messageTimeToLive)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.QueueCreate(this, methodCallId, queueName, messageTimeToLive));
    }


    // Delete queue
    public void DeleteQueue(string queueName)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.QueueDelete(this, methodCallId, queueName));
    }


    // Bind
    public void Bind(string exchangeName, string queueName, string[] keys)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.QueueBind(this, methodCallId, exchangeName, queueName, keys));
    }


    // Unbind
    public void Unbind(string exchangeName, string queueName, string[] keys)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.QueueUnbind(this, methodCallId, exchangeName, queueName, keys));
    }


    // Subscribe
    public IQueueSubscriber Subscribe(string queueName, Action<string, byte[]> messageProcessor, bool exclusive)
    //********************************************************************************************
    {
        this.checkConnection();

    // Subscriber ids start at 1 and are unique within this instance even with concurrent callers.
    var clientSubscriberId = Interlocked.Increment(ref this.nextSubscriberId);

        // The processor is stored per queue name before QueueSubscribe runs, so it is already in
        // place during that call. Subscribing to the same queue again replaces the earlier
        // processor for that name.
        this.queueMessageProcessors[queueName] = messageProcessor;
        this.executeMethodCall(methodCallId => this.broker.QueueSubscribe(this, methodCallId, queueName, clientSubscriberId, exclusive));

    // The handle carries the queue name and subscriber id that Unsubscribe later sends back to the
    // broker.
    return new QueueSubscriber(queueName, clientSubscriberId, this);
    }


    // Unsubscribe
    public void Unsubscribe(IQueueSubscriber queueSubscriber)
    //********************************************************************************************
    {
        this.checkConnection();

        this.executeMethodCall(methodCallId => this.broker.QueueUnsubscribe(this, methodCallId, queueSubscriber.QueueName, queueSubscriber.ClientSubscriberId));
    }


    // Publish
    public long Publish(string exchangeOrQueueName, string key, byte[] data, int notifyFlags = 0, Action<long, int> notifyAction = null)
    //********************************************************************************************
    {
        // When not connected, notifyAction is first invoked with message id -1 and error code 10,
        // and then the NetMQException is still thrown.
        this.checkConnection(errorCode => notifyAction?.Invoke(-1, errorCode));

    // Message ids share the counter used for method calls. For example, if Connect took id 1 and
    // CreateQueue took id 2, this Publish returns 3.
    var messageId = Interlocked.Increment(ref this.nextId);
    var message = new MessageData
    {
    SendingClient = this,
    SendingClientMessageId = messageId,
    SendTime = DateTime.UtcNow,
    NotifyFlags = notifyFlags,
    Key = key,
    Data = data
    };

        // A notification context is kept only when there is a callback and notifyFlags is
        // positive; zero or negative flags store nothing.
        if ((notifyAction != null) && (notifyFlags > 0))
        {
            this.messageNotifyContexts[messageId] = new InProcessNetMQBrokerClient.MessageNotifyContext
            {
            notifyFlags = notifyFlags,
            messageId = messageId,
            notifyAction = notifyAction
            };
            // A processing context is also kept only when the broker has Statistics and
            // notifyFlags has bit 2 or bit 4 set (mask 6). For example, flags 1 store just the
            // notify context, while flags 3 store both.
            if ((this.broker.Statistics != null) && ((notifyFlags & 6) != 0))
            {
                this.processingMessages[messageId] = new InProcessNetMQBrokerClient.MessageProcessingContext {queueName = exchangeOrQueueName, message = message};
            }
        }
        // This call bypasses executeMethodCall: nothing waits here, and the message id stands in
        // for a method-call id.
        this.broker.MessagePublish(this, messageId, exchangeOrQueueName, message);

    // The id is returned before any delivery or notification has happened.
    return messageId;
    }


    // Has consumer
    public bool HasConsumer(string exchangeOrQueueName, string key)
    //********************************************************************************************
    {
        this.checkConnection();

    // The Result is unboxed to bool, so a null Result would raise NullReferenceException instead
    // of returning false.
    return this.executeMethodCall<bool>(methodCallId => this.broker.QueueHasConsumer(this, methodCallId, exchangeOrQueueName, key));
    }


    // Dispose
    public override void Dispose()
    //********************************************************************************************
    {
        // Disposing is the same as Close, so disposing a client that is unconnected or already
        // closed makes no broker call.
        this.Close();
    }


    //*************************************************************************************************
    // Call notify action in case of errors
    private void checkConnection(Action<int> notifyAction = null)
    //********************************************************************************************
    {
        if (this.Tenant == null)
        {
            // The same code 10 goes to the callback and into BrokerErrorCode of the thrown
            // exception.
            notifyAction?.Invoke(10);
        throw new NetMQException("Tenant not connected", 10);
        }
    }


    // Execute method call
    private void executeMethodCall(Action<long> methodCall)
    //********************************************************************************************
    {

        // The using block disposes the event when the method leaves, including when the stored
        // exception is rethrown.
        using (var pending = new AsyncMethodCall())
        {
        // Interlocked keeps ids unique when several threads call into the same client.
        var methodCallId = Interlocked.Increment(ref this.nextId);

            // The entry is registered before methodCall runs, so it already exists if the call
            // finishes while methodCall is still executing.
            this.asyncMethodCalls[methodCallId] = pending;
            methodCall(methodCallId);
            // A ManualResetEvent stays signalled, so the wait returns at once if the event was set
            // during methodCall. There is no timeout: the caller blocks until the event is set.
            pending.FinishedEvent.WaitOne();
            if (pending.Exception != null)
            {
            // Throwing the stored exception object again replaces its original stack trace.
            throw pending.Exception;
            }
        }
    }
    /// <summary>
    /// This works like the void overload, and in addition returns the stored Result cast to T.
    /// </summary>
    private T executeMethodCall<T>(Action<long> methodCall)
    //********************************************************************************************
    {

        using (var pending = new AsyncMethodCall())
        {
        var methodCallId = Interlocked.Increment(ref this.nextId);

            this.asyncMethodCalls[methodCallId] = pending;
            methodCall(methodCallId);
            pending.FinishedEvent.WaitOne();
            if (pending.Exception != null)
            {
            throw pending.Exception;
            }
        // For a value type T, a null Result fails on unboxing; for a reference type T, null is
        // returned.
        return (T)pending.Result;
        }
    }


    // ToString
    public override string ToString()
    //********************************************************************************************
    {
    return this.name ?? base.ToString();
    }


//*************************************************************************************************
    private static int nextInstanceId = 1;

    private readonly string name;
    /// <summary>
    /// The static counter starts at 1 and is pre-incremented, so the first instance gets 2 and the
    /// second gets 3.
    /// </summary>
    private readonly int instanceId = ++InProcessNetMQ.nextInstanceId;
    /// <summary>
    /// Once set, this flag is never cleared, so the instance cannot close a second connection.
    /// </summary>
    private bool isClosing = false;
    /// <summary>
    /// This counter is shared by method-call ids and message ids, and the first id handed out is 1.
    /// </summary>
    private long nextId = 0;
    /// <summary>
    /// Only Subscribe uses this counter, and the first value it hands out is 1.
    /// </summary>
    private int nextSubscriberId = 0;
//*************************************************************************************************
}


}
