/*
 * Marks a method as calling Graph for organization data. It carries the read and read-write
 * permission names with their ids, and the constructor flag decides which name is reported as
 * required.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class OrganizationsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Organization.Read.All";

		public override string ReadPermissionId => "498476ce-e0fe-48b0-b801-37ba7e2685c6";

		public override string ModifyPermissionName => "Organization.ReadWrite.All";

		public override string ModifyPermissionId => "292d869f-3427-49a8-9dab-8c70152b74e9";

		public OrganizationsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
