/*
 * Marks a method as working with Teams team settings through Graph. It pairs the read and
 * read-write permission names with their ids, and the flag passed in picks between them.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class TeamSettingsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "TeamSettings.Read.All";

		public override string ReadPermissionId => "242607bd-1d2c-432c-82eb-bdb27baa23ab";

		public override string ModifyPermissionName => "TeamSettings.ReadWrite.All";

		public override string ModifyPermissionId => "bdd80a03-d9bc-451d-b7c4-ce7c63fe3c8f";

		public TeamSettingsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
