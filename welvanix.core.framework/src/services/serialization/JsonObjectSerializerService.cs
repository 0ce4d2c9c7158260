using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.expressions;

namespace welvanix.core.framework.services.serialization
{
    /// <inheritdoc cref="IObjectSerializer" />
    public sealed class JsonObjectSerializerService : Service, IObjectSerializer
    {
        /// <inheritdoc />
        public string Serialize(object data, Type type, bool includeTypeInformation = true) => 
            JsonConvert.SerializeObject(data, type, includeTypeInformation ? typedSerializerSettings : untypedSerializerSettings);

        /// <inheritdoc />
        public string Serialize<TMessage>(TMessage data, bool includeTypeInformation = true) =>
            JsonConvert.SerializeObject(data, includeTypeInformation ? typedSerializerSettings : untypedSerializerSettings);

        /// <inheritdoc />
        public TMessage Deserialize<TMessage>(string data, bool includeTypeInformation = true)
        {
            // The anonymous type named in "$type" cannot be resolved when reading, so the entry is
            // removed and the object is read as the requested type asks.
            data = anonymousTypeRegex.Replace(data, string.Empty);
            return JsonConvert.DeserializeObject<TMessage>(data, includeTypeInformation ? typedSerializerSettings : untypedSerializerSettings);
        }

        /// <inheritdoc />
        public object Deserialize(string data, Type type, bool includeTypeInformation = true)
        {
            data = anonymousTypeRegex.Replace(data, string.Empty);
            return JsonConvert.DeserializeObject(data, type, 
                includeTypeInformation ? typedSerializerSettings : untypedSerializerSettings);
        }

        #region Helpers

        /// <summary>
        /// Matches "$type":"&lt;&gt;f__AnonymousType&lt;n&gt;`&lt;m&gt;...], Assembly.Name",
        /// including the trailing comma, so the JSON stays valid once the match is removed. It only
        /// matches assembly names made of letters and dots, with optional spaces after the colon
        /// and comma.
        /// </summary>
        private readonly Regex anonymousTypeRegex = new Regex(@"\""\$type\"":[ ]*\""\<\>f__AnonymousType" +
            @"[0-9]+`[0-9]+[^\""]*\]\,[ ]*[A-Za-z]+(\.[A-Za-z]+)*\""\,");


        /// <summary>
        /// Every object gets a "$type" with an assembly name that carries no version. The anonymous
        /// converter is only registered here, where type names are written. MaxDepth 512 raises the
        /// nesting limit for reading.
        /// </summary>
        private readonly JsonSerializerSettings typedSerializerSettings = new JsonSerializerSettings
        {
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            TypeNameHandling = TypeNameHandling.All,
            MaxDepth = 512,
            Converters = new List<JsonConverter>
            {
                new AnonymousObjectConverter(),
                new DynamicExpressionObjectConverter()
            }
        };

        /// <summary>
        /// No type names are written or read, so no "$type" is emitted for anonymous objects.
        /// </summary>
        private readonly JsonSerializerSettings untypedSerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 512,
            Converters = new List<JsonConverter>
            {
                new DynamicExpressionObjectConverter()
            }
        };

        #endregion
    }
}
