/*
 * Describes one configuration setting: its path, type, default value, category, name, description
 * lines and usage level.
 */
using Newtonsoft.Json;
using System;

namespace welvanix.core.framework.data.configuration
{
	public sealed class ApplicationConfigurationValueData
	{
		public int Id { get; set; }

		public string Path { get; set; }

		public string TypeName { get; set; }

		/// <summary>
		/// Type is left out of JSON and only TypeName is written, so after deserializing, Type
		/// stays null unless code sets it.
		/// </summary>
		[JsonIgnore]
		public Type Type { get; set; }

		public bool IsStorageEnabled { get; set; }

		public object DefaultValue { get; set; }

		public string Category { get; set; }

		public string Name { get; set; }

		public string[] Description { get; set; }

		public int UsageLevel { get; set; }
	}
}
