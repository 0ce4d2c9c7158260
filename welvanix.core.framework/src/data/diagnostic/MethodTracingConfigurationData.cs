namespace welvanix.core.framework.data.diagnostic
{
	/// <summary>
	/// serializable data structure containing method tracing configuration
	/// </summary>
	public sealed class MethodTracingConfigurationData
	{
		/// <summary>
		/// gets or sets a value indicating whether the method tracing is enabled
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether the message are logged using the standard logging
		/// </summary>
		public bool UseStandardLog { get; set; } = true;

		/// <summary>
		/// gets or sets a value indicating whether the message are logged using the diagnostic log
		/// </summary>
		public bool UseDiagnosticLog { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether to trace any public method
		/// </summary>
		public bool TracePublic { get; set; } = true;

		/// <summary>
		/// gets or sets a value indicating whether to trace any protected method
		/// </summary>
		public bool TraceProtected { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether to trace any private method
		/// </summary>
		public bool TracePrivate { get; set; }

		/// <summary>
		/// gets or sets a value indicating whether to trace and log parameters
		/// </summary>
		public bool TraceParameters { get; set; } = true;

		/// <summary>
		/// gets or sets a value indicating whether to trace and log result value
		/// </summary>
		public bool TraceResult { get; set; } = true;

		/// <summary>
		/// gets or sets a regular expression pattern to trace all namespaces which match
		/// </summary>
		public string NamespaceNamePattern { get; set; } = ".*";

		/// <summary>
		/// gets or sets a regular expression pattern to trace all classes which match
		/// </summary>
		public string ClassNamePattern { get; set; } = ".*";

		/// <summary>
		/// gets or sets a regular expression pattern to trace all methods which match
		/// </summary>
		public string MethodNamePattern { get; set; } = ".*";

		/// <summary>
		/// gets or sets the maximum length of a byte array to log.
		/// </summary>
		/// <value>
		/// byte arrays that exceed this limit are not logged.
		/// </value>
		public int MaxValueLength { get; set; } = 512;
	}
}
