/*
 * Feature contract for copying values and objects, with generic overloads for structs and for
 * classes and an untyped overload for object.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.clone
{
    [SuppressTracing]
    public interface IClone : IFeature
    {
        T CloneValue<T>(T val) where T : struct;
        T CloneObject<T>(T obj) where T : class;
        object CloneObject(object obj);
    }
}
