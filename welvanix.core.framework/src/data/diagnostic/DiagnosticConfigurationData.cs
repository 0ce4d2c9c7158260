namespace welvanix.core.framework.data.diagnostic
{
	/// <summary>
	/// serializable data structure containing diagnostic configuration
	/// </summary>
	public sealed class DiagnosticConfigurationData
	{
		/// <summary>
		/// gets or sets a value indicating whether the diagnostic is enabled
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// gets or sets the method tracing configuration
		/// </summary>
		public MethodTracingConfigurationData MethodTracingConfiguration { get; set; } = new MethodTracingConfigurationData();
	}
}
