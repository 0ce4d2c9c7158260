/*
 * Identifies a database schema with a priority and its repeated schema versions.
 */
using System;

namespace welvanix.core.framework.data.database
{
	public sealed class DataBaseSchemaData
	{
		public string SchemaId { get; set; }

		public int Priority { get; set; }

		/// <summary>
		/// Starts as an empty array, not null.
		/// </summary>
		public int[] RepeatedSchemaVersions { get; set; } = Array.Empty<int>();
	}
}
