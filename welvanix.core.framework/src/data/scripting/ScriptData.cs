/*
 * Holds one stored script: id, version, edit time, author id, type, library id, initial execution
 * environment values and the script text.
 */
using welvanix.core.framework.attributes;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.data.scripting
{
	[PocoClass]
	public sealed class ScriptData
	{
		public string Id { get; set; }

		public int Version { get; set; }

		public DateTime EditTime { get; set; }

		public int AuthorId { get; set; }

		public int Type { get; set; }

		public string LibraryId { get; set; }

		public Dictionary<string, object> InitialScriptExecutionEnvironment { get; set; }

		public string ScriptText { get; set; }
	}
}
