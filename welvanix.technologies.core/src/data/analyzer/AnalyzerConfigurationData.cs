namespace welvanix.technologies.core.data.analyzer
{
	public abstract class AnalyzerConfigurationData
	{
	}
	/// <summary>
	/// Marker settings type; no options are carried.
	/// </summary>
	public sealed class CreatorOwnerAnalyzerConfigurationData
	{
	}
	public sealed class EmptyAnalyzerConfigurationData
	{
	}
	/// <summary>
	/// Settings for the owner check. The allowed owners are kept both as configured strings and as
	/// resolved references.
	/// </summary>
	public sealed class OwnerAnalyzerConfigurationData : AnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the configured resource owner references that are conform.
		/// </summary>
		public string[] ConfiguredAllowedOwnerAccountReferences { get; set; }

		/// <summary>
		/// Gets or sets the conformity relevant configured resource owner references.
		/// </summary>
		public welvanix.core.framework.data.security.AccountReferenceData[] AllowedOwnerAccountReferences { get; set; }
	}
	/// <summary>
	/// Settings for repairing unresolved account references. RemoveAces defaults to true, while the
	/// other switches default to false.
	/// </summary>
	public sealed class UnresolvedAccountReferenceAnalyzerConfigurationData : AnalyzerConfigurationData
	{

		/// <summary>
		/// Gets or sets the new owner of the resource
		/// </summary>
		public welvanix.core.framework.data.security.AccountReferenceData NewOwner { get; set; }

		/// <summary>
		/// Gets or sets if children of the modified folder should be modified as well.
		/// Only folders are modified.
		/// </summary>
		public bool ModifyChildrenOwner { get; set; }

		/// <summary>
		/// Gets or sets if documents of the modified folder should be modified as well.
		/// Only folders are modified.
		/// </summary>
		public bool ModifyDocumentsOwner { get; set; }

		/// <summary>
		/// Gets or sets the resources owners should be replaced.
		/// </summary>
		public bool ReplaceOwners { get; set; }

		/// <summary>
		/// Gets or sets if only unresolved ace entries should be removed
		/// </summary>
		public bool RemoveAces { get; set; } = true;
	}
}
