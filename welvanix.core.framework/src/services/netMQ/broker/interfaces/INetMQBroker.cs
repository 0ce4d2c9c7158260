/*
 * The broker's full interface: ITenantBroker plus a Statistics snapshot and the user and tenant
 * administration calls. Each call names the requesting client and a methodCallId.
 * INetMQBrokerClient has callbacks taking the same methodCallId, which can pair a reply with its
 * request. UserDelete sits in ITenantBroker, not here.
 */
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.services.netMQ.broker.statistics;
using System;

namespace welvanix.core.framework.services.netMQ.broker.interfaces
{
	public interface INetMQBroker : ITenantBroker, IDisposable
	{
		#region properties
		NetMQStatistics Statistics { get; }
		#endregion

		#region methods
		void UserCreate(INetMQBrokerClient client, long methodCallId, string userName, string password);
		/// <summary>
		/// canAdministrateBroker is set together with the name, so a change of name also restates
		/// this flag.
		/// </summary>
		void UserChange(INetMQBrokerClient client, long methodCallId, int userId, string userName, bool canAdministrateBroker);
		void UserPasswordChange(INetMQBrokerClient client, long methodCallId, int userId, string oldPassword, string newPassword);
		UserData UserRead(INetMQBrokerClient client, long methodCallId, int userId);
		UserData[] UsersRead(INetMQBrokerClient client, long methodCallId);
		void TenantCreate(INetMQBrokerClient client, long methodCallId, string tenantName);
		void TenantDelete(INetMQBrokerClient client, long methodCallId, string tenantName);
		string[] TenantsRead(INetMQBrokerClient client, long methodCallId);
		#endregion
	}
}
