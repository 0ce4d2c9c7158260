/*
 * Marks a method as reading organizational contacts through Graph. Only a read permission exists,
 * so if the attribute is built with true, the required name is an empty string.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class OrgContactsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "OrgContact.Read.All";

		public override string ReadPermissionId => "e1a88a34-94c4-4418-be12-c87b00e26bea";

		public override string ModifyPermissionName => "";

		public override string ModifyPermissionId => "";

		public OrgContactsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
