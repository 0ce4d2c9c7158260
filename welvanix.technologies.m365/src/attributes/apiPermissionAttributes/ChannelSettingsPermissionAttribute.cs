/*
 * Marks a method as working with Teams channel settings through Graph. It pairs the read and
 * read-write permission names with their ids, and the constructor flag chooses between them.
 */
namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
	public sealed class ChannelSettingsPermissionAttribute : GraphApiPermissionAttribute
	{
		public override string ReadPermissionName => "ChannelSettings.Read.All";

		public override string ReadPermissionId => "c97b873f-f59f-49aa-8a0e-52b32d762124";

		public override string ModifyPermissionName => "ChannelSettings.ReadWrite.All";

		public override string ModifyPermissionId => "243cded2-bd16-4fd6-a953-ff8177894c3d";

		public ChannelSettingsPermissionAttribute(bool needsWritePermission) : base(needsWritePermission)
		{
		}
	}
}
