/*
 * Converts objects to and from JSON text with Newtonsoft.Json, using one of two settings objects
 * per call as chosen by includeTypeInformation. The typed settings write and read "$type" names
 * and send every name they read through a binder that refuses types outside an allowed set. The
 * untyped settings handle no type names. Both Deserialize overloads first strip "$type" entries
 * that name anonymous types. Both settings cap nesting at 512 levels.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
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
            // Removes each "$type" property that names an anonymous type, along with its trailing
            // comma, so that object is read without a type name. This runs even when
            // includeTypeInformation is false.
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
        /// Binds only the types that messages carry: the product's own types, exceptions, plain values and the
        /// framework's collections of them. Any other type named in the text is refused.
        /// </summary>
        private sealed class MessageTypesSerializationBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The base binder resolves the names to a Type, and isMessageType then decides
                // whether that type may be created.
                var type = base.BindToType(assemblyName, typeName);
                if (isMessageType(type)) return type;
                throw new JsonSerializationException($"Type {type.FullName} is not a message type.");
            }

            /// <summary>
            /// An array is judged by its element type; otherwise every generic argument must pass
            /// and the type must also qualify itself. For example, List&lt;Guid&gt; passes because
            /// Guid is listed and List&lt;&gt; is in System.Collections.Generic, and
            /// Nullable&lt;int&gt; passes through its generic definition and the primitive int.
            /// </summary>
            private static bool isMessageType(Type type) =>
                type.IsArray ? isMessageType(type.GetElementType())
                : type.GetGenericArguments().All(isMessageType) &&
                  (type.Assembly.GetName().Name.StartsWith("welvanix.") || type.IsPrimitive || type.IsEnum || typeof(Exception).IsAssignableFrom(type) ||
                   Array.IndexOf(new[] { typeof(object), typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(Nullable<>) },
                       type.IsGenericType ? type.GetGenericTypeDefinition() : type) >= 0 ||
                   type.Namespace == "System.Collections" || type.Namespace == "System.Collections.Generic" || type.Namespace == "System.Collections.Concurrent");
        }

        /// <summary>
        /// Matches from the "$type" key through a name like &lt;&gt;f__AnonymousTypeN`M, up to the
        /// "]," that closes its argument list. It then needs an assembly name made only of letters
        /// and dots, followed by the closing quote and comma.
        /// </summary>
        private readonly Regex anonymousTypeRegex = new Regex(@"\""\$type\"":[ ]*\""\<\>f__AnonymousType" +
            @"[0-9]+`[0-9]+[^\""]*\]\,[ ]*[A-Za-z]+(\.[A-Za-z]+)*\""\,");


        /// <summary>
        /// Simple assembly format writes assembly names without version or key details.
        /// </summary>
        private readonly JsonSerializerSettings typedSerializerSettings = new JsonSerializerSettings
        {
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new MessageTypesSerializationBinder(),
            MaxDepth = 512,
            Converters = new List<JsonConverter>
            {
                new AnonymousObjectConverter(),
                new DynamicExpressionObjectConverter()
            }
        };

        /// <summary>
        /// With no type names read, the binder is never consulted on this path.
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
