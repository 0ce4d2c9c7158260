/*
 * Carries storage query results from a sending side to a receiving side over queue streams named
 * by a per-query Guid string. Each receiving method creates a fresh Guid, opens a
 * QueueReceiverStream on it, and only then calls the caller's query delegate with that id. The
 * sending methods write results in blocks to a QueueSenderStream with the same name, so the id is
 * the only link between the two sides. The paged variants also carry a total item count, whose
 * sign tells the receiver whether any items follow. Reading stops as soon as Read reports no
 * further item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.extensions
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class QueueStreamExtension
    {
        /// <summary>
        /// Returns false without sending anything on empty input; otherwise streaming runs on the
        /// thread pool and true means only that work was queued.
        /// </summary>
        public static bool SendStorageQueryResults<T>(this ServiceManager serviceManager, Guid queryId, T[] queryResults, int blockSize = 100)
        {
            // A null array throws here, because Length is read before anything else.
            if (queryResults.Length == 0)
                return false;

            // Block size is clamped to the range 1..1000.
            blockSize = Math.Min(1000, Math.Max(1, blockSize));
            // The array is handed over as the work item state and arrives as results, so the block
            // loop runs on a pool thread after this method has already returned.
            serviceManager.GetFeature<IThreadPool>().QueueUserWorkItem(results =>
            {
                // The stream name must equal the receiver's queryId.ToString() for the two sides
                // to meet.
                using var streamSender = new QueueSenderStream<T>(serviceManager, queryId.ToString(), 5);
                var block = new List<T>(blockSize);
                foreach (var item in results)
                {
                    block.Add(item);
                    // With 250 items and blockSize 100, writes of 100 and 100 happen here and the
                    // last 50 are written after the loop.
                    if (block.Count >= blockSize)
                    {
                        // ToArray copies the block, so the Clear that follows does not empty the
                        // data that was just written.
                        streamSender.Write(block.ToArray());
                        block.Clear();
                    }
                }

                if (block.Count > 0)
                {
                    streamSender.Write(block.ToArray());
                }
            }, queryResults, ThreadPoolService.Priority.Normal);

            return true;
        }

        /// <summary>
        /// Returns the total when items are sent, or its negation for an empty page. An empty page
        /// with total 37 returns -37, and the receiver reports 37 with no items. A total of 0
        /// returns 0 either way.
        /// </summary>
        public static int SendPagedStorageQueryResults<T>(this ServiceManager serviceManager, Guid queryId, T[] queryResults, int totalQueryResultCount, int blockSize = 100)
        {
            if (queryResults.Length == 0)
            {
                // An empty page is signalled by a non-positive count; the receiver then skips
                // reading and reports the absolute value.
                return -totalQueryResultCount;
            }

            // The boolean result is ignored, because non-empty input always queues work.
            SendStorageQueryResults(serviceManager, queryId, queryResults, blockSize);
            return totalQueryResultCount;
        }

        public static T[] ReceiveQueryStorageData<T>(this ServiceManager serviceManager, Func<Guid, bool> queryStorage)
        {
            var queryId = Guid.NewGuid();
            var queryResultItems = new List<T>();
            // The receiver is opened before the query runs so the sender's stream with this id has
            // a listener.
            using (var streamReceiver = new QueueReceiverStream<T>(serviceManager, queryId.ToString(), 120))
            {
                // When the delegate returns false, nothing is read and an empty array is returned
                // after the receiver is disposed.
                if (queryStorage(queryId))
                {
                    while (true)
                    {
                        if (!streamReceiver.Read(out var item))
                            break;

                        queryResultItems.Add(item);
                    }
                }
            }

            return queryResultItems.ToArray();
        }

        public static QueryResultData<T> ReceiveQueryStorageData<T>(this ServiceManager serviceManager, Func<Guid, int> queryStorage)
        {
            var queryId = Guid.NewGuid();
            var queryResultItems = new List<T>();
            int totalQueryItemCount;
            using (var streamReceiver = new QueueReceiverStream<T>(serviceManager, queryId.ToString(), 120))
            {
                totalQueryItemCount = queryStorage(queryId);
                // A count of zero or less means nothing was sent, so the stream is not read.
                if (totalQueryItemCount > 0)
                {
                    while (true)
                    {
                        if (!streamReceiver.Read(out var item))
                            break;

                        queryResultItems.Add(item);
                    }
                }
            }

            // Math.Abs turns a negative empty-page count back into the real total.
            return new QueryResultData<T>
            {
                TotalQueryItemCount = Math.Abs(totalQueryItemCount),
                Items = queryResultItems.ToArray()
            };
        }

        /// <summary>
        /// Uses the same protocol as the boolean receiver, but passes each item to processItem as
        /// it arrives instead of collecting them. An exception from processItem leaves the using
        /// block and disposes the receiver.
        /// </summary>
        public static void ProcessQueryStorageData<T>(this ServiceManager serviceManager, Func<Guid, bool> queryStorage, Action<T> processItem)
        {
            var queryId = Guid.NewGuid();
            using (var streamReceiver = new QueueReceiverStream<T>(serviceManager, queryId.ToString(), 120))
            {
                if (queryStorage(queryId))
                {
                    while (true)
                    {
                        if (!streamReceiver.Read(out var item))
                            break;

                        processItem(item);
                    }
                }
            }
        }
    }
}
