/*
 * Reads a value through a caller-supplied getter and returns the given default when the getter
 * throws any exception.
 */
using System;

namespace welvanix.core.framework.extensions
{
    public static class DynamicExtension
    {
        public static T GetPropertyValue<T>(this object instance, T defaultValue, Func<object, T> propertyValueGetter)
        {
            T value = defaultValue;
            try { value = propertyValueGetter(instance); }
            catch { }
            return value;
        }
    }
}
