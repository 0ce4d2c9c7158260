/*
 * Marks a method as calling Graph for directory role management. Both permission names end in
 * .Directory rather than .All, and the constructor flag selects read or read-write.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class RoleManagementPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "RoleManagement.Read.Directory";

		public override string ReadPermissionId => "483bed4a-2ad3-4361-a73b-c83ccdbdc53c";

		public override string ModifyPermissionName => "RoleManagement.ReadWrite.Directory";

		public override string ModifyPermissionId => "9e3f62cf-ca93-4989-b6ce-bf83c28f9fe8";

		public RoleManagementPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
