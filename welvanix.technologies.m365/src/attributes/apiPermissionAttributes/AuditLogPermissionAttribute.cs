/*
 * Marks a method as needing Graph audit log access. Only a read permission is defined, so if the
 * attribute is built with true, RequiredPermissionName returns an empty string.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class AuditLogPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "AuditLog.Read.All";

		public override string ReadPermissionId => "b0afded3-3588-46d8-8b3d-9842eff778da";

		public override string ModifyPermissionName => "";

		public override string ModifyPermissionId => "";

		public AuditLogPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
