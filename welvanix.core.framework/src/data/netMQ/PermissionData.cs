/*
 * Links a user id and a tenant name to an access mask.
 */
namespace welvanix.core.framework.data.netMQ
{
	public sealed class PermissionData
	{
		public string TenantName { get; set; }

		public int UserId { get; set; }

		public long AccessMask { get; set; }
	}
}
