/*
 * Writes PowerShell PSObject values to JSON with Newtonsoft.Json. A wrapped string or value type
 * becomes a plain JSON value, and anything else becomes an object of its readable properties.
 * CanRead is false, so ReadJson is not used for reading.
 */
using Newtonsoft.Json;
using System;
using System.Management.Automation;

namespace welvanix.core.framework.converter
{
	public sealed class PsObjectJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return typeof(PSObject).IsAssignableFrom(objectType);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var input = (PSObject)value;

			if (input.BaseObject is string || input.BaseObject.GetType().IsValueType)
			{
				writer.WriteValue(input.BaseObject);
				return;
			}

			writer.WriteStartObject();
			foreach (var property in input.Properties)
			{
				// A property without a getter is skipped completely, name included.
				if (!property.IsGettable)
					continue;

				writer.WritePropertyName(property.Name);
				try
				{
					serializer.Serialize(writer, property.Value);
				}
				catch
				{
					// A property whose serialization throws is written as null, so the rest of the
					// object is still written.
					serializer.Serialize(writer, null);
				}
			}
			writer.WriteEndObject();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override bool CanRead => false;
	}
}
