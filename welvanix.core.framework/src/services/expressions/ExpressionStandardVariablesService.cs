/*
 * Keeps a dictionary of named values for expressions, where a dotted path such as "a.b.c" becomes
 * nested DynamicExpressionObject members under the root key "a". Values come from
 * SetStandardVariable calls. They also come from feature services whose class or feature
 * interfaces carry ExpressionStandardVariableAttribute, and these are scanned lazily inside
 * GetStandardVariables. A converter writes the nested objects as JSON objects and reads JSON back
 * into a flat map keyed by token path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.expressions
{
    public sealed class ExpressionStandardVariablesService : Service, IExpressionStandardVariables, IFeature
    {
        /// <summary>
        /// A root key holds either a plain value, from a one-segment path, or a
        /// DynamicExpressionObject that holds the deeper segments.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> standardVariables = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Run level at which services were last scanned; starting at None lets the first call scan
        /// once the manager has risen above None.
        /// </summary>
        private RunLevel lastRunLevel = RunLevel.None;

        public void SetStandardVariable(string variablePathName, string variableValue)
        {
            addStandardVariable(variablePathName, variableValue);
        }

        public IDictionary<string, object> GetStandardVariables()
        {
            lock (standardVariables)
            {
                // Services are rescanned only after the run level has risen, so services that
                // start at later levels still get added; the lock keeps two callers from scanning
                // and updating lastRunLevel at the same time.
                if (ServiceManager != null && lastRunLevel < ServiceManager.CurrentRunLevel)
                {
                    updateStandardVariables();
                    lastRunLevel = ServiceManager.CurrentRunLevel;
                }
            }

            // The live dictionary is returned, so values added later are visible through the same
            // reference.
            return standardVariables;
        }

        private void updateStandardVariables()
        {
            foreach (var service in ServiceManager.GetServices<IFeature>(true))
            {
                // Only interfaces that derive from IFeature, other than IFeature and IService
                // themselves, are checked. A service is therefore registered under every
                // attributed feature interface it has, and also under its class attribute; when
                // paths repeat, the last write wins.
                foreach (var interfaceType in from type in service.GetType().GetInterfaces()
                    where typeof(IFeature).IsAssignableFrom(type) && type != typeof(IFeature) && type != typeof(IService)
                    select type)
                {
                    if (interfaceType.GetCustomAttribute(typeof(ExpressionStandardVariableAttribute), true) is ExpressionStandardVariableAttribute attribute)
                        addStandardVariable(attribute.Path, service);
                }

                if (service.GetType().GetCustomAttribute(typeof(ExpressionStandardVariableAttribute), true) is ExpressionStandardVariableAttribute serviceAttribute)
                    addStandardVariable(serviceAttribute.Path, service);
            }
        }

        private void addStandardVariable(string variablePathName, object variableValue)
        {
            // Example: "sys.env.user" splits into "sys" (root key), "env" (intermediate object)
            // and "user" (member set on "env"). A one-segment path like "x" is stored at the root
            // and replaces any existing value.
            var variablePath = variablePathName.Split('.');
            if (variablePath.Length == 1)
            {
                standardVariables[variablePath[0]] = variableValue;
                return;
            }

            DynamicExpressionObject parent;
            // An existing root entry must already be a DynamicExpressionObject for the cast to
            // succeed; the same holds for intermediate members in the loop below.
            if (standardVariables.ContainsKey(variablePath[0]))
                parent = (DynamicExpressionObject) standardVariables[variablePath[0]];
            else
            {
                parent = new DynamicExpressionObject();
                standardVariables[variablePath[0]] = parent;
            }

            for (var n = 1; n < variablePath.Length - 1; n++)
            {
                if (parent.MemberValues.TryGetValue(variablePath[n], out var value))
                    parent = (DynamicExpressionObject) value;
                else
                {
                    parent.MemberValues.Add(variablePath[n], new DynamicExpressionObject());
                    parent = (DynamicExpressionObject) parent.MemberValues[variablePath[n]];
                }
            }

            // The last segment overwrites any earlier value under that member name.
            parent.SetMember(variablePath.Last(), variableValue);
        }
    }

    /// <summary>
    /// Exposes dictionary entries as dynamic members; reading a name that is absent makes
    /// TryGetMember report a failed lookup.
    /// </summary>
    public sealed class DynamicExpressionObject : DynamicObject
    {
        public Dictionary<string, object> MemberValues { get; } = new Dictionary<string, object>();

        public void SetMember(string name, object value)
        {
            MemberValues[name] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return MemberValues.TryGetValue(binder.Name, out result);
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return MemberValues.Keys;
        }
    }

    public sealed class DynamicExpressionObjectConverter : Newtonsoft.Json.JsonConverter<DynamicExpressionObject>
    {
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer,
            DynamicExpressionObject value,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var pair in value.MemberValues)
            {
                writer.WritePropertyName(pair.Key);
                // Values are written through the serializer, so nested objects and service
                // instances are serialised recursively.
                serializer.Serialize(writer, pair.Value);
            }

            writer.WriteEndObject();
        }

        public override DynamicExpressionObject ReadJson(Newtonsoft.Json.JsonReader reader,
            System.Type objectType,
            DynamicExpressionObject existingValue,
            bool hasExistingValue,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            var dynamicObject = new DynamicExpressionObject();

            dynamicObject.MemberValues.Clear();

            var startDepth = reader.Depth;
            // Reads tokens until the EndObject at the starting depth. Each token stores
            // reader.Value under its full reader.Path, so nested objects come back flat. A value
            // token shares its property's path and overwrites the name stored by the property
            // token before it.
            while (reader.Read())
            {
                if (reader.TokenType == Newtonsoft.Json.JsonToken.EndObject && reader.Depth == startDepth)
                    break;

                dynamicObject.MemberValues[reader.Path] = reader.Value;
            }

            return dynamicObject;
        }
    }
}
