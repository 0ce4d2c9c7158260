/*
 * Bundles a script library's information, commands and files with a signature string, through
 * ISignedDocument. Commands refer to files by id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.data.scripting.library
{
	[PocoClass]
	public sealed class ScriptLibraryData : ISignedDocument
	{
		public ScriptLibraryInformationData LibraryInformation { get; set; }

		public ScriptLibraryCommandData[] Commands { get; set; }

		public ScriptLibraryFileData[] Files { get; set; }

		public string Signature { get; set; }
	}
}
