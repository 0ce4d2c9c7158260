/*
 * Writes any object whose runtime type name contains "__AnonymousType" as a JSON object of its
 * readable properties, skipping those marked JsonIgnore; reading is not supported. Each property
 * value goes back through the serializer, so nested values use whatever converters and settings it
 * holds.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace welvanix.core.framework.services.serialization
{
    /// <summary>
    /// Workaround to serialize an anonymous type object.
    /// </summary>
    public sealed class AnonymousObjectConverter : JsonConverter
    {
        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartObject();
            // GetProperties returns public properties, so only those become JSON members, in the
            // order reflection reports them.
            foreach (var property in value.GetType().GetProperties())
            {
                // ReSharper disable once MergeIntoPattern
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if (property.CanRead && property.GetCustomAttribute<JsonIgnoreAttribute>() == null)
                {
                    writer.WritePropertyName(property.Name);
                    var propertyValue = property.GetValue(value);

                    // serialize previously registered subtypes
                    serializer.Serialize(writer, propertyValue);
                }
            }

            writer.WriteEndObject();
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // One-way only: any attempt to deserialize into a matching type throws.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override bool CanConvert(Type objectType) => objectType.Name.Contains("__AnonymousType");
    }
}
