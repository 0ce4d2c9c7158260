#region Using references

using System;
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.uniqueIds;

#endregion

namespace welvanix.core.storages.mssql.services
{
    /// <summary>The unique id block storage service for the mssql storage.</summary>
    public sealed class MsSqlUniqueIdBlockStorageService : UniqueIdBlockStorageService
    {
        /// <summary>
        /// All three dependencies are injected at the framework services run level and are used by
        /// every public method.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IDataBaseCommandExecution commandService;

        /// <summary>
        /// The serialized form is both hashed for the key and stored as the context value when a
        /// context is created. Any change to its output changes the key.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer;

        /// <summary>
        /// The hash output is the stored key for every context. Switching to a different hash would
        /// leave rows created earlier unmatched.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IHashing hashing;

        /// <summary>Indicates whether only a single global instance of the service is allowed in the application.</summary>
        protected override Boolean IsGlobalSingleton { get { return false; } }

        /// <summary>Checks if the given context exists.</summary>
        /// <param name="contextId">The context identifier.</param>
        /// <returns><c>True</c> if the context exists, <c>false</c> otherwise.</returns>
        public override Boolean ContextExists(Object contextId)
        {
            // Contexts are looked up by the hash of the serialized context identifier, never by
            // the value itself. CreateContext, GetIdBlock and DeleteContext build the same key, so
            // changing how the key is formed here alone would make existing contexts unreachable.
            var Data = commandService.QueryCommand("core.queryUniqueIdContext", new Dictionary<String, Object>() { { "@IdHash", hashing.GenerateHash(objectSerializer.Serialize(contextId)) } });

            // If the result has no table, more than one table, or an empty first table, the
            // context is reported as missing instead of raising an error.
            if (Data.Tables.Count != 1 || Data.Tables[0].Rows.Count == 0) return false;

            return true;
        }

        /// <summary>Creates a specific context.</summary>
        /// <param name="contextId">The context identifier.</param>
        public override void CreateContext(Object contextId)
        {
            // Create the context
            commandService.ExecuteCommand("core.createUniqueIdContext", new Dictionary<String, Object>() { { "@IdHash", hashing.GenerateHash(objectSerializer.Serialize(contextId)) }, { "@ContextId", objectSerializer.Serialize(contextId) }, { "@NextId", 1L } });
        }

        /// <summary>Gets an id block from the global id sequence.</summary>
        /// <param name="contextId">The context identifier.</param>
        /// <param name="idCount">The id count.</param>
        /// <returns>The id block data.</returns>
        public override IdBlockData GetIdBlock(Object contextId, Int32 idCount)
        {
            // Validate arguments
            if (idCount <= 0) throw new ArgumentOutOfRangeException("idCount");

            // Make sure the context exists
            CreateContext(contextId);

            // Retrieve the next block id from the id dataset
            Int64 IdBlockValue = Int64.Parse(commandService.QueryCommand("core.getNextUniqueIdContext", new Dictionary<String, Object>() { { "@IdHash", hashing.GenerateHash(objectSerializer.Serialize(contextId)) }, { "@IdBlockLength", (Int64)idCount } }).Tables[0].Rows[0][0].ToString());

            // Build and return the block
            return new IdBlockData() { FirstId = IdBlockValue - idCount, LastId = IdBlockValue - 1 };
        }

        /// <summary>Deletes a specific context.</summary>
        /// <param name="contextId">The context identifier.</param>
        public override void DeleteContext(Object contextId)
        {
            // Delete the context
            commandService.ExecuteCommand("core.deleteUniqueIdContext", new Dictionary<String, Object>() { { "@IdHash", hashing.GenerateHash(objectSerializer.Serialize(contextId)) } });
        }
    }
}
