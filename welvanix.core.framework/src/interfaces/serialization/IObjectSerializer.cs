/*
 * Serializes objects to strings and back, either through a generic type parameter or a runtime
 * Type. includeTypeInformation defaults to true on all four methods.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.serialization
{
   [SuppressTracing]
   public interface IObjectSerializer : IFeature
   {
      string Serialize(object data, Type type, bool includeTypeInformation = true);
      string Serialize<T>(T data, bool includeTypeInformation = true);

      T Deserialize<T>(string data, bool includeTypeInformation = true);
      object Deserialize(string data, Type type, bool includeTypeInformation = true);
   }
}
