/*
 * Deep-copies values and objects by serializing them and deserializing the result. Both generic
 * overloads box or upcast into the object overload, which does the round trip through the injected
 * serializer.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.clone
{
    /// <summary>
    /// Deep copies through a serialization round trip with type information, so derived types
    /// survive the copy.
    /// </summary>
    public sealed class CloneService : Service, IClone
    {
        [InjectedService(RunLevel.Configure)]
        private IObjectSerializer objectSerializer;

        public T CloneValue<T>(T val) where T : struct => (T)CloneObject((object)val);

        public T CloneObject<T>(T obj) where T : class => (T)CloneObject((object)obj);

        public object CloneObject(object obj)
        {
            // Null returns null without calling the serializer.
            if (obj == null)
                return null;

            // Uses the runtime type rather than T, so cloning a derived instance through a
            // base-typed overload still yields the derived type.
            var type = obj.GetType();
            return objectSerializer.Deserialize(objectSerializer.Serialize(obj, type), type);
        }
    }
}
