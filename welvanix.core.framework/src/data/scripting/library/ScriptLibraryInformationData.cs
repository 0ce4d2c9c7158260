/*
 * Describes a script library: id, name, description, product id, vendor, type, version, runtime
 * and build time. Here Version is a string, while ScriptData.Version is an int.
 */
using welvanix.core.framework.attributes;
using System;

namespace welvanix.core.framework.data.scripting.library
{
	[PocoClass]
	public sealed class ScriptLibraryInformationData
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }

		public string ProductId { get; set; }

		public string Vendor { get; set; }

		public int Type { get; set; }

		public string Version { get; set; }

		public string Runtime { get; set; }

		public DateTime BuildTime { get; set; }
	}
}
