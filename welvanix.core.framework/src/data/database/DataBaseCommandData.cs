/*
 * Describes one named database command, given as inline SQL text or a file name, with parameters
 * and logging switches.
 */
namespace welvanix.core.framework.data.database
{
	public sealed class DataBaseCommandData
	{
		public string Name { get; set; }

		public string SqlCommandText { get; set; }

		public string SqlCommandFileName { get; set; }

		public bool PerformanceLog { get; set; }

		public bool ResultLog { get; set; }

		public string ApplicationConfigurationParameterName { get; set; }

		public DataBaseCommandParameterData[] Parameters { get; set; }

		/// <summary>
		/// Returns Name, so the result is null while Name is unset.
		/// </summary>
		public override string ToString()
		{
			return this.Name;
		}
	}
}
