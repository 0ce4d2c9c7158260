/*
 * Maps analyzer id strings to integer database identifiers and keeps them in an in-process cache.
 * GetAnalyzerIds fills the cache from the database when it is empty, answers from it, and sends
 * only the ids it lacks to the getOrAddAnalyzerIds command. After such a query it broadcasts a
 * cache-change notification. The handler added in Register clears the cache when that notification
 * arrives, so the next call reloads everything, and Exit removes the handler.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.interfaces.analysis;
using System;
using System.Collections.Generic;
using System.Data;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Internal service for reading/writing analyzer information.
    /// </summary>
    public sealed class MsSqlAnalyzerStorageService : MsSqlAccessCategoryBasedTechnologyStorageService, IAnalyzerStorage, IFeature
    {
        /// <summary>
        /// Cache of analyzer id to database identifier. Keys compare case-insensitively, so "Foo"
        /// and "foo" share one entry. The dictionary is also the lock object for every read, fill
        /// and clear.
        /// </summary>
        private readonly Dictionary<string, int> analyzerIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handle returned by RegisterNotifyHandler, kept so Exit can unregister the same handler.
        /// </summary>
        private long analyzersChangedHandlerId;

        #region Injected services
        [InjectedService(RunLevel.Register)]
        private INotification notification;
        #endregion

        #region Public methods
        /// <summary>
        /// Gets identifier of an analyzer.
        /// </summary>
        /// <param name="analyzerId">id of the analyzer</param>
        /// <returns>Identifier</returns>
        public int GetAnalyzerId(string analyzerId)
            => GetAnalyzerIds(new[] { analyzerId })[analyzerId];


        /// <summary>
        /// Gets identifiers of analyzers.
        /// </summary>
        /// <param name="analyzerIds">Analyzer ids, use null to get all</param>
        /// <returns>Dictionary of analyzer ids where key is the analyzer identifier and value the dataBase identifier</returns>
        public Dictionary<string, int> GetAnalyzerIds(string[] analyzerIds = null)
        {
            // One lock covers fill, lookup and update, so analyzersChanged cannot clear the cache
            // halfway through a call.
            lock (this.analyzerIds)
            {
                var result = new Dictionary<string, int>();

                // An empty cache means first use or a clear by analyzersChanged, and passing null
                // to getAnalyzerIds loads the full set.
                if (this.analyzerIds.Count == 0)
                {
                    foreach (var item in getAnalyzerIds(null))
                    { 
                        this.analyzerIds.Add(item.Key, item.Value);
                    }
                }

                if (analyzerIds == null)
                {
                    // Copied into a new dictionary so callers never receive the cached instance
                    // itself.
                    result.Merge(this.analyzerIds);
                }
                else
                {
                    var unknownIds = new List<string>();

                    foreach (var analyzerId in analyzerIds)
                    {
                        // Example: cache {"a":1}, request ["A","b"]. "A" hits through the
                        // case-insensitive lookup and is returned under the caller's spelling "A",
                        // while "b" goes to unknownIds.
                        if (this.analyzerIds.TryGetValue(analyzerId, out var id))
                        {
                            result.Add(analyzerId, id);
                        }
                        else
                        {
                            unknownIds.Add(analyzerId);
                        }
                    }

                    if (unknownIds.Count > 0)
                    {
                        // All misses go to the database together in a single call.
                        var ids = getAnalyzerIds(unknownIds.ToArray());

                        // Tells the other registered listeners that the analyzer set changed, so
                        // their caches are cleared and reload on next use.
                        notification.BroadcastNotify("welvanix.cache.analyzersChanged", 0);

                        foreach (var item in ids)
                        {
                            // Indexer assignment instead of Add, so a key already present is
                            // overwritten rather than throwing. Result keys here take the spelling
                            // returned by the database.
                            this.analyzerIds[item.Key] = item.Value;
                            result[item.Key] = item.Value;
                        }
                    }
                }

                return result;
            }
        }

        #endregion

        #region Protected methods
        /// <inheritdoc/>
        protected override void Register()
        {
            base.Register();

            // Needs notification, which is injected at the Register run level.
            analyzersChangedHandlerId = notification.RegisterNotifyHandler<int>("welvanix.cache.analyzersChanged", analyzersChanged);
        }


        /// <inheritdoc/>
        protected override void Exit()
        {
            notification.UnregisterNotifyHandler(analyzersChangedHandlerId);

            base.Exit();
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Runs the stored command with the given ids, or an empty array for null, and builds a
        /// dictionary from the _analyzer_id and _id columns. A repeated analyzer id keeps its last
        /// row.
        /// </summary>
        private Dictionary<string, int> getAnalyzerIds(string[] analyzerIds)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getOrAddAnalyzerIds"
                , new Dictionary<string, object> { { "@AnalyzerIds", analyzerIds ?? Array.Empty<string>() } });

            var result = new Dictionary<string, int>();

            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
                result[CastValue<string>(dataRow["_analyzer_id"])] = (int)dataRow["_id"];
            }

            return result;
        }


        private void analyzersChanged(int i)
        {
            lock (analyzerIds)
            {
                // Only clears the cache, and the int payload is ignored. Reloading happens lazily
                // on the next GetAnalyzerIds call.
                analyzerIds.Clear();
            }
        }
        #endregion

        #region Service
        /// <inheritdoc/>
        protected override string[] ServiceNames { get; } = new[] { "welvanix.technologies.analyzerStorage" };
        #endregion
    }
}
