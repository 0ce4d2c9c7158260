/*
 * Maps unique integer ids to serialized types; GetSerializedTypes returns the mapping as a
 * Dictionary keyed by id.
 */
using welvanix.core.framework.interfaces.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.serialization
{
   public interface ISerializedTypeRegistry : IFeature
   {
      void RegisterSerializedType(int uniqueId, Type serializedType);
      Dictionary<int, Type> GetSerializedTypes();
   }
}
