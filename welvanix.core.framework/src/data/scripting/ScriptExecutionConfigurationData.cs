/*
 * Describes how to run a script: the host, which defaults to "localhost", the script id, the login
 * account id, claim and type, and environment values.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace welvanix.core.framework.data.scripting
{
	public sealed class ScriptExecutionConfigurationData
	{
		public string Host { get; set; } = "localhost"; 

		public string ScriptId { get; set; }

		public string LoginAccountId { get; set; }

		public string LoginAccountClaim { get; set; }

		public int LoginAccountType { get; set; }

		public Dictionary<string, object> ScriptExecutionEnvironment { get; set; }
	}
}
