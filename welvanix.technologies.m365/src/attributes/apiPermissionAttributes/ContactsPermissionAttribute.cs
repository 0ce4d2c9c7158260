/*
 * Marks a method as reaching contacts through Graph. The read and read-write permission names
 * carry no .All suffix, and the constructor flag selects which one is required.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class ContactsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "Contacts.Read";

		public override string ReadPermissionId => "089fe4d0-434a-44c5-8827-41ba8a0b17f5";

		public override string ModifyPermissionName => "Contacts.ReadWrite";

		public override string ModifyPermissionId => "6918b873-d17a-4dc1-b314-35f528134491";

		public ContactsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
