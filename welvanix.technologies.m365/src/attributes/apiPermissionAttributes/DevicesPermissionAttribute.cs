/*
 * Marks a method as calling Graph for devices. It lists the read and read-write permission names
 * with their ids, and passing true makes the read-write name the required one.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class DevicesPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Device.Read.All";

		public override string ReadPermissionId => "7438b122-aefc-4978-80ed-43db9fcc7715";

		public override string ModifyPermissionName => "Device.ReadWrite.All";

		public override string ModifyPermissionId => "1138cb37-bd11-4084-a2b7-9f71582aeddb";

		public DevicesPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
