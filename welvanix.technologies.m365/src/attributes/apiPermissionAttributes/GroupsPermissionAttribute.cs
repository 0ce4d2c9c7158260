/*
 * Marks a method as calling Graph for groups. It gives the read and read-write permission names
 * with their ids, and the flag passed in decides which one is required.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class GroupsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Group.Read.All";

		public override string ReadPermissionId => "5b567255-7703-4780-807c-7be8301ae99b";

		public override string ModifyPermissionName => "Group.ReadWrite.All";

		public override string ModifyPermissionId => "62a82d76-70ea-41e2-9197-370581804d09";

		public GroupsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
