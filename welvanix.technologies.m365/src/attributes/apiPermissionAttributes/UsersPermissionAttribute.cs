/*
 * Marks a method as calling Graph for users. It lists the read and read-write permission names
 * with their ids, and passing true makes the read-write name the required one.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class UsersPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "User.Read.All";

		public override string ReadPermissionId => "df021288-bdef-4463-88db-98f22de89214";

		public override string ModifyPermissionName => "User.ReadWrite.All";

		public override string ModifyPermissionId => "741f803b-c850-494e-b5df-cde7c675a1ca";

		public UsersPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
