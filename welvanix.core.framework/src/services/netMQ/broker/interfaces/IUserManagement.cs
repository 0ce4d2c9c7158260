/*
 * Turns a user name and password into an int user id.
 */
namespace welvanix.core.framework.services.netMQ.broker.interfaces
{
	public interface IUserManagement
	{
		#region methods
		int GetUserId(string userName, string password);
		#endregion
	}
}
