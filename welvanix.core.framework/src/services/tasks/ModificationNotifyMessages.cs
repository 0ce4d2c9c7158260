/*
 * Message names for modification events under the welvanix.modifications. prefix. As const strings
 * they are compiled into each using assembly, so edits need those assemblies rebuilt.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class ModificationNotifyMessages
	{
		#region attributes
		public const string ModificationCreated = "welvanix.modifications.modificationsCreated";
		public const string ModificationChanged = "welvanix.modifications.modificationsChanged";
		public const string ModificationFinished = "welvanix.modifications.modificationsFinished";
		public const string ModificationDeleted = "welvanix.modifications.modificationsDeleted";
		/// <summary>
		/// Here the value reads modifyActionsChanged and does not follow the constant's name, so a
		/// search by value needs this exact string.
		/// </summary>
		public const string ModificationModifyActionsChanged = "welvanix.modifications.modifyActionsChanged";
		#endregion
	}
}
