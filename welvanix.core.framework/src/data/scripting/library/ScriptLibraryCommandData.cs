/*
 * Defines one library command: id, description, the ids of the files it uses, parameter names and
 * the script to execute.
 */
namespace welvanix.core.framework.data.scripting.library
{
	public sealed class ScriptLibraryCommandData
	{
		public string Id { get; set; }

		public string Description { get; set; }

		public string[] FileIds { get; set; }

		public string[] ParameterNames { get; set; }

		public string ExecuteScript { get; set; }
	}
}
