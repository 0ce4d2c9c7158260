/*
 * One library file: id, path and its content as text.
 */
namespace welvanix.core.framework.data.scripting.library
{
	public sealed class ScriptLibraryFileData
	{
		public string Id { get; set; }

		public string Path { get; set; }

		public string Content { get; set; }
	}
}
