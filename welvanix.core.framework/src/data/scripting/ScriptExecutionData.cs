/*
 * Requests one script run: script id, credential id, login type, host and environment values. Host
 * has no default here.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.scripting;
using System.Collections.Generic;

namespace welvanix.core.framework.data.scripting
{
	[PocoClass]
	public sealed class ScriptExecutionData
	{
		public string ScriptId { get; set; }

		public int CredentialId { get; set; }

		public int LoginType { get; set; }

		public string Host { get; set; }

		public Dictionary<string, object> ScriptExecutionEnvironment { get; set; }
	}
}
