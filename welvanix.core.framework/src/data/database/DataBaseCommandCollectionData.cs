/*
 * Carries a set of database commands with a signature string, through the ISignedDocument
 * interface.
 */
using welvanix.core.framework.interfaces.security;
using Newtonsoft.Json;

namespace welvanix.core.framework.data.database
{
	public sealed class DataBaseCommandCollectionData : ISignedDocument
	{
		public DataBaseCommandData[] Commands { get; set; }

		public string Signature { get; set; }
	}
}
