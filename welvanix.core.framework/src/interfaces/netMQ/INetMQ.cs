/*
 * Declares a disposable messaging client contract covering broker administration of users and
 * tenants, a connection lifecycle, and exchange and queue operations. Users are created by name
 * but later addressed by an integer id, while tenants are addressed by name. Connect takes a
 * connection configuration object and Close ends the connection, besides Dispose from IDisposable.
 * Subscribe hands back an IQueueSubscriber, which Unsubscribe takes back.
 */
using welvanix.core.framework.data.netMQ;

namespace welvanix.core.framework.interfaces.netMQ
{
   public interface INetMQ : System.IDisposable
   {
      void CreateUser(string userName, string password);
      void ChangeUser(int userId, string userName, bool canAdministrateBroker);
      void ChangeUserPassword(int userId, string oldPassword, string newPassword);
      void DeleteUser(int userId);
      UserData ReadUser(int userId);
      PermissionData[] ReadUserPermissions(int userId);
      UserData[] ReadUsers();

      void CreateTenant(string tenantName);
      void DeleteTenant(string tenantName);
      string[] ReadTenants();
      PermissionData[] ReadTenantPermissions(string tenantName);
      void AddTenantPermission(string tenantName, int userId, long accessMask);
      void DeleteTenantPermission(string tenantName, int userId, long accessMask);
      IntervalCounterData[] ReadTenantStatistic(string tenantName);
      IntervalCounterData[] ReadQueueStatistic(string tenantName, string queueName);

      void Connect(NetMQConnectionConfigurationData connectionConfiguration);
      void Close();

      void CreateExchange(string exchangeName, bool autoDelete);
      void DeleteExchange(string exchangeName);
      void CreateQueue(string queueName, int messageTimeToLive);
      void DeleteQueue(string queueName);
      void Bind(string exchangeName, string queueName, string[] keys);
      void Unbind(string exchangeName, string queueName, string[] keys);
      bool HasConsumer(string exchangeOrQueueName, string key);
      IQueueSubscriber Subscribe(string queueName, System.Action<string, byte[]> messageProcessor, bool exclusive);
      void Unsubscribe(IQueueSubscriber queueSubscriber);
      /// <summary>
      /// notifyFlags defaults to 0 and notifyAction to null, so a publish needs no callback; a
      /// supplied callback receives a long and an int.
      /// </summary>
      long Publish(string exchangeOrQueueName, string key, byte[] data, int notifyFlags = 0, System.Action<long, int> notifyAction = null);
   }
}
