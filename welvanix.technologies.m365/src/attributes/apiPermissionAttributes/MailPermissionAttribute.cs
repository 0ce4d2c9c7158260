/*
 * Marks a method as reading or changing mail through Graph. The permission names carry no .All
 * suffix, and the constructor flag chooses read or read-write.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class MailPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Mail.Read";

		public override string ReadPermissionId => "810c84a8-4a9e-49e6-bf7d-12d183f40d01";

		public override string ModifyPermissionName => "Mail.ReadWrite";

		public override string ModifyPermissionId => "e2a3a72e-5f79-4c64-b1b1-878b674786c9";

		public MailPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
