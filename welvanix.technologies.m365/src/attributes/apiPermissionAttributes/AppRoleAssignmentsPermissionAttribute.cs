/*
 * Names the Graph permission for a method that changes app role assignments. Only a modify
 * permission is defined, so the read name and read id are empty strings.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class AppRoleAssignmentsPermissionAttribute : GraphApiPermissionAttribute
	{
		/// <summary>
		/// If the attribute is built with false, RequiredPermissionName returns this empty string.
		/// </summary>
		public override string ReadPermissionName => "";

		public override string ReadPermissionId => "";

		public override string ModifyPermissionName => "AppRoleAssignment.ReadWrite.All";

		public override string ModifyPermissionId => "06b708a9-e830-4db3-a914-8e69da51d44f";

		public AppRoleAssignmentsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
