/*
 * Marks a method as calling Graph for applications. It gives the read and read-write permission
 * names with their ids, and the constructor flag picks which name RequiredPermissionName reports.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class ApplicationsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Application.Read.All";

		public override string ReadPermissionId => "9a5d68dd-52b0-4cc2-bd40-abcf44ac3a30";

		public override string ModifyPermissionName => "Application.ReadWrite.All";

		public override string ModifyPermissionId => "1bfefb4e-e0b5-418b-a88f-73c46d2cc8e9";

		public ApplicationsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
