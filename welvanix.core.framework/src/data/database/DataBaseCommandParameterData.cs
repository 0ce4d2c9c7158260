/*
 * Describes one database command parameter: name, replace flag, type name, .NET type, and a
 * database type held as object.
 */
using System;

namespace welvanix.core.framework.data.database
{
	public sealed class DataBaseCommandParameterData
	{
		public string Name { get; set; }

		public bool Replace { get; set; }

		public string TypeName { get; set; }

		public Type NetType { get; set; }

		public object DbType { get; set; }
	}
}
