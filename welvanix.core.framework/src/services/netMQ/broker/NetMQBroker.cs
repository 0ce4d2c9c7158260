/*
 * Keeps a registry of tenant brokers keyed by tenant name and a table of users with salted PBKDF2
 * password hashes. Most client requests look up a tenant broker, from client.Tenant or from a
 * parameter, and forward the call to it; if the tenant is missing, the client gets a
 * TenantNotExist error callback instead. User and tenant management run only for ids in the broker
 * admin set, which is read and written under a lock on that set. When statistics are enabled,
 * scopes named "tenant/name" are created and deleted alongside exchanges and queues. The
 * constructor seeds one admin user and a default tenant before the statistics timer starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.broker.messaging;
using welvanix.core.framework.services.netMQ.broker.statistics;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.services.netMQ.broker.status;

namespace welvanix.core.framework.services.netMQ.broker;

/// <summary>
/// Implements both the top-level broker and the tenant broker interface. It passes itself into
/// every TenantBroker it creates, so tenant brokers can call back into its user operations such as
/// GetUserId.
/// </summary>
public sealed class NetMQBroker : INetMQBroker, ITenantBroker, IDisposable, IUserManagement
{
  private readonly INetMQDiagnostic netMQDiagnostic;
  /// <summary>
  /// Passed unchanged to each TenantBroker and may be null; this class never calls it.
  /// </summary>
  private readonly Func<Action, string, Thread> threadCreator;

  public NetMQStatistics Statistics { get; }

  /// <summary>
  /// The constructor fills this set without a lock. After that, every read and write goes through
  /// lock (brokerAdminUserIds), because HashSet is not thread-safe.
  /// </summary>
  private readonly HashSet<int> brokerAdminUserIds = new();
  private readonly BrokerPerformanceCounter performanceCounter = new();
  public BrokerPerformanceCounterData PerformanceCounter => performanceCounter.Counter;
  /// <summary>
  /// Uses the default string comparer, so tenant names are matched ordinally and case-sensitively.
  /// "Netmq" would be a different tenant from "netmq".
  /// </summary>
  private readonly ConcurrentDictionary<string, ITenantBroker> tenantBrokers = new();

  private readonly ConcurrentDictionary<int, BrokerUserData> users = new();
  /// <summary>
  /// Only ever raised with Interlocked.Increment, so ids start at 1 and are never reused after a
  /// user is deleted.
  /// </summary>
  private int nextUserId;

  /// <summary>
  /// A stored hash has the form base64(salt) + ":" + base64(hash). Verification reads the salt and
  /// hash length back from that string, so changing these two sizes does not break existing hashes.
  /// Changing PasswordHashIterations does break them, because verification always uses the current
  /// constant.
  /// </summary>
  private const int PasswordSaltSize = 16;
  private const int PasswordHashSize = 64;
  private const int PasswordHashIterations = 100000;

  /// <summary>
  /// A null netMQDiagnostic or threadCreator is stored as is and handed on to every TenantBroker.
  /// When enableStatistics is false, Statistics stays null and every Statistics?. call below does
  /// nothing.
  /// </summary>
  public NetMQBroker(bool enableStatistics = true, int intervalSeconds = 1, INetMQDiagnostic netMQDiagnostic = null, Func<Action, string, Thread> threadCreator = null)
  {
    if (enableStatistics)
      Statistics = new NetMQStatistics(900, TimeSpan.FromSeconds(intervalSeconds));
    this.netMQDiagnostic = netMQDiagnostic;
    this.threadCreator = threadCreator;
    // The root scope has an empty name and is created before any tenant scope.
    Statistics?.CreateScope(string.Empty);

    // create and add an internal broker admin user
    var brokerAdminUserData = new BrokerUserData {User = new UserData {Id = Interlocked.Increment(ref nextUserId), Name = "netmq"}, PasswordHash = calculatePasswordHash("netMQ")};
    // This is the first increment, so the built-in admin user always gets id 1.
    users[brokerAdminUserData.User.Id] = brokerAdminUserData;
    brokerAdminUserIds.Add(brokerAdminUserData.User.Id);

    // create default tenant and add the broker admin user
    var defaultTenantBroker = new TenantBroker("netmq", brokerAdminUserData.User.Id, this, performanceCounter, netMQDiagnostic, threadCreator);

    // The default tenant is owned by the admin user created above. It is stored directly rather
    // than through TenantCreate, which needs a calling client with admin rights.
    tenantBrokers["netmq"] = defaultTenantBroker;
    Statistics?.CreateScope("netmq");
    // The timer starts only after the root scope and the default tenant scope exist.
    Statistics?.StartTimer();
  }

  /// <summary>
  /// There is no permission or existence check here. With statistics disabled, result is null and
  /// the client still receives that null.
  /// </summary>
  public IntervalCounterData[] QueueStatisticRead(INetMQBrokerClient client, long methodCallId, string tenantName, string queueName)
  {
    var result = Statistics?.GetStatistic(tenantName + "/" + queueName).GetIntervalCounters();
    client.QueueStatisticRead(methodCallId, tenantName, queueName, result);
    return result;
  }

  #region tenant access rights management

  /// <summary>
  /// Only checks that the tenant exists; any access check is left to the tenant broker.
  /// </summary>
  public PermissionData[] TenantPermissionsRead(INetMQBrokerClient client, long methodCallId, string tenantName)
  {
    if (!tenantBrokers.TryGetValue(tenantName, out var tenantBroker))
    {
      client.TenantPermissionsNotRead(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
      return null;
    }

    return tenantBroker.TenantPermissionsRead(client, methodCallId, tenantName);
  }

  /// <summary>
  /// The user is checked before the tenant. A request with both an unknown user and an unknown
  /// tenant is therefore answered with UserIdInvalid.
  /// </summary>
  public void TenantPermissionAdd(INetMQBrokerClient client, long methodCallId, string tenantName, int  userId, long accessMask)
  {
    if (!users.ContainsKey(userId))
    {
      client.TenantPermissionNotAdded(methodCallId, tenantName, BrokerErrorCodes.UserIdInvalid);
      return;
    }

    if (!tenantBrokers.TryGetValue(tenantName, out var tenantBroker))
    {
      client.TenantPermissionNotAdded(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.TenantPermissionAdd(client, methodCallId, tenantName, userId, accessMask);
  }

  public void TenantPermissionDelete(INetMQBrokerClient client, long methodCallId, string tenantName, int userId, long accessMask)
  {
    if (!users.ContainsKey(userId))
    {
      client.TenantPermissionNotDeleted(methodCallId, tenantName, BrokerErrorCodes.UserIdInvalid);
      return;
    }

    if (!tenantBrokers.TryGetValue(tenantName, out var tenantBroker))
    {
      client.TenantPermissionNotDeleted(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.TenantPermissionDelete(client, methodCallId, tenantName, userId, accessMask);
  }

  #endregion

  #region connection management

  /// <summary>
  /// The tenant comes from the parameter, not from client.Tenant, because the client is not yet
  /// attached to a tenant at this point.
  /// </summary>
  public void ConnectionEstablish(INetMQBrokerClient client, long methodCallId, string tenantName, string userName, string password)
  {
    if (!tenantBrokers.TryGetValue(tenantName, out var tenantBroker))
    {
      client.ConnectionRejected(methodCallId, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.ConnectionEstablish(client, methodCallId, tenantName, userName, password);
  }

  public void ConnectionClose(INetMQBrokerClient client, long methodCallId)
  {
    // The null check is needed because ConcurrentDictionary throws ArgumentNullException for a
    // null key. A client with no tenant gets a TenantNotExist reply instead.
    if (client.Tenant == null || !tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.ConnectionClosed(methodCallId, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.ConnectionClose(client, methodCallId);
  }

  public void ConnectionClean(INetMQBrokerClient client)
  {
    // Every tenant broker is asked to clean up the client, with no lookup by client.Tenant.
    // ToArray takes a snapshot, so tenants created or deleted during the loop do not affect it.
    foreach (var tenantBroker in tenantBrokers.Values.ToArray()) tenantBroker.ConnectionClean(client);
  }

  public void ConnectionKeepAlive(INetMQBrokerClient client, long methodCallId)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.ConnectionNotKeptAlive(methodCallId, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.ConnectionKeepAlive(client, methodCallId);
  }

  #endregion

  #region queue/exchange management 

  public void ExchangeCreate(INetMQBrokerClient client, long methodCallId, string exchangeName, bool autoDelete)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.ExchangeNotCreated(methodCallId, exchangeName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    // The statistics scope is created after forwarding, whatever the tenant broker reports to the
    // client. The outcome reaches the client only through the callbacks, not through a return
    // value.
    tenantBroker.ExchangeCreate(client, methodCallId, exchangeName, autoDelete);
    Statistics?.CreateScope(client.Tenant + "/" + exchangeName);
  }

  public void ExchangeDelete(INetMQBrokerClient client, long methodCallId, string exchangeName)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.ExchangeNotDeleted(methodCallId, exchangeName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    // The scope is removed after the tenant broker has handled the delete, keyed the same way it
    // was created: client.Tenant + "/" + exchangeName.
    tenantBroker.ExchangeDelete(client, methodCallId, exchangeName);
    Statistics?.DeleteScope(client.Tenant + "/" + exchangeName);
  }

  public void QueueCreate(INetMQBrokerClient client, long methodCallId, string queueName, int messageTimeToLive)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotCreated(methodCallId, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueCreate(client, methodCallId, queueName, messageTimeToLive);
    Statistics?.CreateScope(client.Tenant + "/" + queueName);
  }

  public void QueueBind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName, string[] keys)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotBound(methodCallId, exchangeName, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueBind(client, methodCallId, exchangeName, queueName, keys);
  }

  public void QueueUnbind(INetMQBrokerClient client, long methodCallId, string exchangeName, string queueName, string[] keys)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotUnbound(methodCallId, exchangeName, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueUnbind(client, methodCallId, exchangeName, queueName, keys);
  }

  public void QueueSubscribe(INetMQBrokerClient client, long methodCallId, string queueName, int clientSubscriberId, bool exclusive)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotSubscribed(methodCallId, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueSubscribe(client, methodCallId, queueName, clientSubscriberId, exclusive);
  }

  public void QueueUnsubscribe(INetMQBrokerClient client, long methodCallId, string queueName, int clientSubscriberId)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotUnsubscribed(methodCallId, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueUnsubscribe(client, methodCallId, queueName, clientSubscriberId);
  }


  /// <summary>
  /// A missing tenant is answered with ReceiverIsNotAvailable rather than a call specific to
  /// queues.
  /// </summary>
  public void QueueHasConsumer(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName, string key)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.ReceiverIsNotAvailable(methodCallId, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueHasConsumer(client, methodCallId, exchangeOrQueueName, key);
  }

  public void QueueDelete(INetMQBrokerClient client, long methodCallId, string queueName)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      client.QueueNotDeleted(methodCallId, queueName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.QueueDelete(client, methodCallId, queueName);
    Statistics?.DeleteScope(client.Tenant + "/" + queueName);
  }

  #endregion

  #region message management

  /// <summary>
  /// The tenant is taken from message.SendingClient.Tenant, while the statistics key below uses
  /// client.Tenant. If the tenant is missing, the client hears about it only when the message asked
  /// for the Delivered notification; otherwise the message is dropped without a reply.
  /// </summary>
  public void MessagePublish(INetMQBrokerClient client, long methodCallId, string exchangeOrQueueName, MessageData message)
  {
    if (!tenantBrokers.TryGetValue(message.SendingClient.Tenant, out var tenantBroker))
    {
      if ((message.NotifyFlags & NotifyFlags.Delivered) != 0) client.MessageNotDelivered(methodCallId, BrokerErrorCodes.TenantNotExist);
      return;
    }

    tenantBroker.MessagePublish(client, methodCallId, exchangeOrQueueName, message);
    Statistics?.NextPublished(client.Tenant + "/" + exchangeOrQueueName);
  }

  /// <summary>
  /// An unknown tenant returns with no callback, and the processed counter is not advanced.
  /// </summary>
  public void MessageFinished(INetMQBrokerClient client, string queueName, long clientMessageId)
  {
    if (!tenantBrokers.TryGetValue(client.Tenant, out var tenantBroker))
    {
      return;
    }

    tenantBroker.MessageFinished(client, queueName, clientMessageId);
    Statistics?.NextProcessed(client.Tenant + "/" + queueName);
  }

  #endregion

  #region user management

  /// <summary>
  /// Names are unique without regard to case. A full scan of users rejects "Alice" when "alice"
  /// exists.
  /// </summary>
  public void UserCreate(INetMQBrokerClient client, long methodCallId, string userName, string password)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UserNotCreated(methodCallId, userName, BrokerErrorCodes.AccessDenied);
      return;
    }

    if (users.Values.Any(u => u.User.Name.Equals(userName, StringComparison.OrdinalIgnoreCase)))
    {
      client.UserNotCreated(methodCallId, userName, BrokerErrorCodes.UserNameStillExist);
      return;
    }

    // Despite the variable name, the new user is not added to brokerAdminUserIds. It starts with
    // no admin right and no tenant permissions.
    var brokerAdminUserData = new BrokerUserData {User = new UserData {Id = Interlocked.Increment(ref nextUserId), Name = userName}, PasswordHash = calculatePasswordHash(password)};
    users[brokerAdminUserData.User.Id] = brokerAdminUserData;
    client.UserCreated(methodCallId, userName);
  }

  public void UserChange(INetMQBrokerClient client, long methodCallId, int userId, string userName, bool canAdministrateBroker)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UserNotChanged(methodCallId, userId, BrokerErrorCodes.AccessDenied);
      return;
    }

    if (!users.TryGetValue(userId, out var brokerUserData))
    {
      client.UserNotChanged(methodCallId, userId, BrokerErrorCodes.UserIdInvalid);
      return;
    }

    // The user being changed is excluded, so renaming a user to a different casing of its own name
    // passes.
    if (users.Values.Any(u => u.User.Id != userId && u.User.Name.Equals(userName, StringComparison.OrdinalIgnoreCase)))
    {
      client.UserNotChanged(methodCallId, userId, BrokerErrorCodes.UserNameStillExist);
      return;
    }

    // This mutates the shared UserData object in place. Any reference already handed out, for
    // example by UserRead, sees the new name.
    brokerUserData.User.Name = userName;

    // Setting canAdministrateBroker to false can remove the calling admin's own right. It can also
    // remove the right from user 1.
    lock (brokerAdminUserIds)
    {
      if (canAdministrateBroker)
        brokerAdminUserIds.Add(userId);
      else
        brokerAdminUserIds.Remove(userId);
    }

    client.UserChanged(methodCallId, userId);
  }

  /// <summary>
  /// There are three cases. For example, a non-admin user 5 changing its own password must supply
  /// the matching old password. A non-admin user 5 changing user 6 gets AccessDenied. An admin
  /// changing any user, itself included, replaces the hash without checking oldPassword.
  /// </summary>
  public void UserPasswordChange(INetMQBrokerClient client, long methodCallId, int userId, string oldPassword, string newPassword)
  {
    var hasPermissions = checkPermissions(client.UserId);

    if (client.UserId == userId && !hasPermissions)
    {
      if (!users.TryGetValue(userId, out var brokerUserData))
      {
        client.UserPasswordNotChanged(methodCallId, userId, BrokerErrorCodes.UserIdInvalid);
        return;
      }

      if (!verifyPasswordHash(oldPassword, brokerUserData.PasswordHash))
      {
        client.UserPasswordNotChanged(methodCallId, userId, BrokerErrorCodes.UserOrPasswordWrong);
        return;
      }

      brokerUserData.PasswordHash = calculatePasswordHash(newPassword);
      client.UserPasswordChanged(methodCallId, userId);
    }
    else if (!hasPermissions)
    {
      client.UserPasswordNotChanged(methodCallId, userId, BrokerErrorCodes.AccessDenied);
    }
    else
    {
      if (!users.TryGetValue(userId, out var brokerUserData))
      {
        client.UserPasswordNotChanged(methodCallId, userId, BrokerErrorCodes.UserIdInvalid);
        return;
      }

      brokerUserData.PasswordHash = calculatePasswordHash(newPassword);
      client.UserPasswordChanged(methodCallId, userId);
    }
  }

  public void UserDelete(INetMQBrokerClient client, long methodCallId, int userId)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UserNotDeleted(methodCallId, userId, BrokerErrorCodes.AccessDenied);
      return;
    }

    // The user is removed from the table before the tenant brokers are told, so later GetUserId
    // calls for that name return -1.
    if (!users.TryRemove(userId, out _))
    {
      client.UserNotDeleted(methodCallId, userId, BrokerErrorCodes.UserIdInvalid);
      return;
    }

    // Every tenant broker receives the delete with the same methodCallId. The id is not removed
    // from brokerAdminUserIds.
    foreach (var tenantBroker in tenantBrokers.Values)
    {
      tenantBroker.UserDelete(client, methodCallId, userId);
    }

    client.UserDeleted(methodCallId, userId);
  }

  public UserData UserRead(INetMQBrokerClient client, long methodCallId, int userId)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UserNotRead(methodCallId, userId, BrokerErrorCodes.AccessDenied);
      return null;
    }

    if (!users.TryGetValue(userId, out var brokerUserData))
    {
      client.UserNotRead(methodCallId, userId, BrokerErrorCodes.UserIdInvalid);
      return null;
    }

    client.UserRead(methodCallId, userId, brokerUserData.User);
    // Returns the stored UserData instance itself, not a copy, so callers share it with the
    // broker.
    return brokerUserData.User;
  }

  /// <summary>
  /// Admin rights appear as one entry with a null TenantName and the AdministrateBroker mask. It
  /// comes first, followed by each tenant's entries for the user.
  /// </summary>
  public PermissionData[] UserPermissionsRead(INetMQBrokerClient client, long methodCallId, int userId)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UserPermissionsNotRead(methodCallId, userId, BrokerErrorCodes.AccessDenied);
      return null;
    }

    List<PermissionData> result = [];

    lock (brokerAdminUserIds)
    {
      // check whether the user is a broker admin
      if (brokerAdminUserIds.Contains(userId))
        result.Add(new PermissionData {TenantName = null, UserId = userId, AccessMask = AccessMasks.AdministrateBroker});
    }

    // search all tenants
    foreach (var tenantBroker in tenantBrokers.Values)
      result.AddRange(tenantBroker.UserPermissionsRead(client, methodCallId, userId));

    // return results
    var permissions = result.ToArray();
    client.UserPermissionsRead(methodCallId, userId, permissions);
    return permissions;
  }

  #endregion

  /// <summary>
  /// Like QueueStatisticRead, there is no permission check, and a null result is forwarded when
  /// statistics are disabled.
  /// </summary>
  public IntervalCounterData[] TenantStatisticRead(INetMQBrokerClient client, long methodCallId, string tenantName)
  {
    var result = Statistics?.GetStatistic(tenantName).GetIntervalCounters();
    client.TenantStatisticRead(methodCallId, tenantName, result);
    return result;
  }

  public UserData[] UsersRead(INetMQBrokerClient client, long methodCallId)
  {
    if (!checkPermissions(client.UserId))
    {
      client.UsersNotRead(methodCallId, BrokerErrorCodes.AccessDenied);
      return null;
    }

    var result = users.Values.Select(u => u.User).ToArray();
    client.UsersRead(methodCallId, result);
    return result;
  }

  #region tenant management

  /// <summary>
  /// The calling admin becomes the owner passed to the new TenantBroker.
  /// </summary>
  public void TenantCreate(INetMQBrokerClient client, long methodCallId, string tenantName)
  {
    if (!checkPermissions(client.UserId))
    {
      client.TenantNotCreated(methodCallId, tenantName, BrokerErrorCodes.AccessDenied);
      return;
    }

    // The existence check and the indexer assignment are separate steps on the concurrent
    // dictionary.
    if (tenantBrokers.ContainsKey(tenantName))
    {
      client.TenantNotCreated(methodCallId, tenantName, BrokerErrorCodes.TenantStillExist);
      return;
    }

    tenantBrokers[tenantName] = new TenantBroker(tenantName, client.UserId, this, performanceCounter, netMQDiagnostic, threadCreator);
    Statistics?.CreateScope(tenantName);
    client.TenantCreated(methodCallId, tenantName);
  }

  public void TenantDelete(INetMQBrokerClient client, long methodCallId, string tenantName)
  {
    if (!checkPermissions(client.UserId))
    {
      client.TenantNotDeleted(methodCallId, tenantName, BrokerErrorCodes.AccessDenied);
      return;
    }

    // The tenant is removed from the dictionary before it is disposed, so later lookups fail with
    // TenantNotExist and do not reach a disposed broker.
    if (!tenantBrokers.TryRemove(tenantName, out var tenantBroker))
    {
      client.TenantNotDeleted(methodCallId, tenantName, BrokerErrorCodes.TenantNotExist);
      return;
    }

    Statistics?.DeleteScope(tenantName);
    tenantBroker.Dispose();
    client.TenantDeleted(methodCallId, tenantName);
  }

  public string[] TenantsRead(INetMQBrokerClient client, long methodCallId)
  {
    if (!checkPermissions(client.UserId))
    {
      client.TenantsNotRead(methodCallId, BrokerErrorCodes.AccessDenied);
      return null;
    }

    var result = tenantBrokers.Keys.ToArray();
    client.TenantsRead(methodCallId, result);
    return result;
  }

  #endregion

  public void Dispose()
  {
    // Iterates over a snapshot of the keys and removes each tenant before disposing it. Statistics
    // are disposed last, after all tenant brokers.
    foreach (var tenantName in tenantBrokers.Keys.ToArray())
    {
      tenantBrokers.TryRemove(tenantName, out var tenantBroker);
      // ReSharper disable once PossibleNullReferenceException
      tenantBroker.Dispose();
    }

    Statistics?.Dispose();
  }

  #region private

  /// <summary>
  /// Grants only broker admins. Tenant-level permissions are never consulted here.
  /// </summary>
  private bool checkPermissions(int userId)
  {
    lock (brokerAdminUserIds)
    {
      return brokerAdminUserIds.Contains(userId);
    }
  }

  #endregion

  #region private

  /// <summary>
  /// Holds the public UserData together with the stored hash string, so the hash is never exposed
  /// through UserRead or UsersRead.
  /// </summary>
  private sealed class BrokerUserData
  {
    public UserData User { get; set; }
    public string PasswordHash { get; set; }
  }

  #endregion

  /// <summary>
  /// Matches the name without regard to case and takes the first match. Returns -1 both for an
  /// unknown name and for a wrong password, so callers cannot tell the two apart.
  /// </summary>
  public int GetUserId(string userName, string password)
  {
    var user = users.Values.FirstOrDefault(u => u.User.Name.Equals(userName, StringComparison.OrdinalIgnoreCase));
    return user != null && verifyPasswordHash(password, user.PasswordHash) ? user.User.Id : -1;
  }

  /// <summary>
  /// Only entries that are concrete TenantBroker instances are included. A snapshot is taken so
  /// concurrent tenant changes do not affect the loop.
  /// </summary>
  public BrokerStatusData GetStatus()
  {
    var result = new BrokerStatusData();

    foreach (var keyValuePair in tenantBrokers.ToArray())
    {
      if (keyValuePair.Value is TenantBroker tenantBroker)
      {
        result.Tenants[keyValuePair.Key] = tenantBroker.GetStatus();
      }
    }

    return result;
  }

  /// <summary>
  /// Delegates cleanup to each concrete TenantBroker in a snapshot of the current tenants.
  /// </summary>
  public void RemoveUnusedExchangesAndQueues()
  {
    foreach (var tenantBroker in tenantBrokers.Values.OfType<TenantBroker>().ToArray())
    {
      tenantBroker.RemoveUnusedExchangesAndQueues();
    }
  }

  /// <summary>
  /// The Rfc2898DeriveBytes constructor that takes a salt size generates a random 16-byte salt.
  /// Hashing the same password twice therefore gives different strings, and only verifyPasswordHash
  /// can compare them.
  /// </summary>
  private string calculatePasswordHash(string password)
  {
    using var pbkdf2 = new Rfc2898DeriveBytes(password, PasswordSaltSize, PasswordHashIterations, HashAlgorithmName.SHA512);
    return Convert.ToBase64String(pbkdf2.Salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(PasswordHashSize));
  }

  private bool verifyPasswordHash(string password, string passwordHash)
  {
    // Anything without exactly one ':' is rejected. Convert.FromBase64String throws
    // FormatException on invalid base64 rather than returning false.
    var parts = passwordHash.Split(':');
    if (parts.Length != 2) return false;
    var salt = Convert.FromBase64String(parts[0]);
    var expected = Convert.FromBase64String(parts[1]);
    using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, PasswordHashIterations, HashAlgorithmName.SHA512);
    // The derived length comes from the stored hash, so a 64-byte stored hash is compared against
    // 64 derived bytes.
    var actual = pbkdf2.GetBytes(expected.Length);
    var diff = 0;
    // Differences are collected over every byte instead of returning at the first mismatch. diff
    // stays 0 only if all bytes are equal.
    for (var i = 0; i < expected.Length; i++) diff |= actual[i] ^ expected[i];
    return diff == 0;
  }
}
