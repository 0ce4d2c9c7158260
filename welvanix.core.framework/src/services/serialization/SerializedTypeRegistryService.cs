/*
 * Keeps a one-to-one map between integer ids and types in two dictionaries, one per direction, so
 * a duplicate can be detected on either side.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.serialization
{
    /// <inheritdoc cref="ISerializedTypeRegistry" />
    public sealed class SerializedTypeRegistryService : Service, ISerializedTypeRegistry
    {

        /// <inheritdoc />
        public void RegisterSerializedType(int uniqueId, Type serializedType)
        {
            // Both checks run before either Add, so a rejected registration leaves the two
            // dictionaries unchanged and in step.
            if (serializedIdTypes.TryGetValue(uniqueId, out var registeredSerializedType))
                throw new ArgumentException($"The unique id {uniqueId} is already registered for type '{registeredSerializedType}'!");

            if (serializedTypeIds.TryGetValue(serializedType, out var registeredUniqueId))
                throw new ArgumentException($"The type '{serializedType}' is already registered for unique id {registeredUniqueId}!");

            serializedIdTypes.Add(uniqueId, serializedType);
            serializedTypeIds.Add(serializedType, uniqueId);
        }

        /// <inheritdoc />
        public Dictionary<int, Type> GetSerializedTypes() => serializedIdTypes;

        #region Helpers

        /// <summary>
        /// GetSerializedTypes hands out this instance itself, not a copy, so callers see later
        /// registrations.
        /// </summary>
        private readonly Dictionary<int, Type> serializedIdTypes = new Dictionary<int, Type>();
        private readonly Dictionary<Type, int> serializedTypeIds = new Dictionary<Type, int>();
        #endregion
    }
}
