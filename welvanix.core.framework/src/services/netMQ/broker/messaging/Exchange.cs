/*
 * Routes published messages to bound queues and keeps the binding tables for one exchange. Every
 * change to the tables and every publish is handed to the shared Worker, so they run in submission
 * order on its thread. Bind, Unbind, Publish and RemoveUnusedQueues return at once and report
 * results through client callbacks; GetBoundQueueNames, GetStatus and RemoveQueue block on an
 * event until the worker has run their item, and run inline when called from the worker thread
 * itself. A queue bound without keys receives every message; one bound with keys receives messages
 * whose key matches exactly.
 */
namespace welvanix.core.framework.services.netMQ.broker.messaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using interfaces;
    using status;

    sealed class Exchange
    {
        #region Variables
        /// <summary>
        /// When set, the exchange reports it can be removed once all its keyed bindings have been
        /// cleaned away.
        /// </summary>
        readonly bool                                 autoDelete;
        readonly Worker                              worker;
        /// <summary>
        /// Becomes true on the first successful bind, so an exchange that never had a queue is not
        /// flagged for removal.
        /// </summary>
        bool                                          anyQueueWasBound;
        /// <summary>
        /// Queues bound with no keys; each receives every published message whatever its key.
        /// </summary>
        readonly HashSet<Queue>                      allKeysQueues  = new HashSet<Queue>();
        /// <summary>
        /// Routing key to the queues bound under it, compared ordinally and case-sensitively; an
        /// entry is removed when its set empties.
        /// </summary>
        readonly Dictionary<string, HashSet<Queue>> queues         = new Dictionary<string, HashSet<Queue>>();
        /// <summary>
        /// Names of queues whose Remove() has returned true once; a second true result is what
        /// actually drops the queue.
        /// </summary>
        readonly HashSet<string>                    queueNameRemoveCandidates = new HashSet<string>();
        #endregion

        #region Constructors
        public Exchange(string name, bool autoDelete, Worker worker)
        {
            Name            = name;
            this.autoDelete = autoDelete;
            this.worker  = worker;
        }
        #endregion

        #region Properties
        public string   Name            { get; }
        public bool     CanBeRemoved    { get; private set; }
        #endregion

        #region Methods
        public string[] GetBoundQueueNames()
        {
            using (AutoResetEvent finishedEvent = new AutoResetEvent(false))
            {
                string[] result = null;
                worker.AddWorkItem(parameters =>
                {
                    // Starts from the no-key queue names and unions each key's names into the
                    // list; the final Distinct also folds names that differ only in case.
                    result = queues.Values.Aggregate(allKeysQueues.Select(q => q.Name).ToList(),
                                                     (queueList, keyQueues) => queueList.Union(keyQueues.Select(q => q.Name)).ToList())
                                          .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    finishedEvent.Set();
                }, null);
                // Blocks the caller until the worker item has filled result, so the event is
                // disposed only after it was set.
                finishedEvent.WaitOne();
                return result;
            }
        }

        public ExchangeStatusData GetStatus()
        {
            using (AutoResetEvent finishedEvent = new AutoResetEvent(false))
            {
                ExchangeStatusData result = new ExchangeStatusData();
                worker.AddWorkItem(parameters =>
                {
                    foreach (Queue queue in allKeysQueues.ToArray())
                    {
                        // No-key queues are reported with an empty routing key.
                        result.UnroutedQueues.Add(queue.GetStatus(String.Empty));
                    }

                    foreach (KeyValuePair<string, HashSet<Queue>> queuesInfo in queues.ToArray())
                    {
                        foreach (Queue queue in queuesInfo.Value.ToArray())
                        {
                            result.RoutedQueues.Add(queue.GetStatus(queuesInfo.Key));
                        }
                    }
                    finishedEvent.Set();
                }, null);
                finishedEvent.WaitOne();
                return result;
            }
        }

        public void RemoveUnusedQueues()
        {
            worker.AddWorkItem(parameters =>
            {
                removeUnusedQueues(allKeysQueues);
                foreach (KeyValuePair<string, HashSet<Queue>> queuesInfo in queues.ToArray())
                {
                    removeUnusedQueues(queuesInfo.Value);
                    if (queuesInfo.Value.Count == 0)
                    {
                        queues.Remove(queuesInfo.Key);
                        // Once true it stays true; it only becomes true when autoDelete is set, a
                        // queue was ever bound and the last keyed entry has just been removed.
                        CanBeRemoved = CanBeRemoved || (autoDelete && anyQueueWasBound && queues.Count == 0);
                    }
                }
            }, null);
        }

        void removeUnusedQueues(HashSet<Queue> queues)
        {
            // Iterates a copy because matching queues are removed from the set inside the loop.
            foreach (Queue queue in queues.ToArray())
            {
                // A queue is dropped only on the second true result from Remove(): the first adds
                // its name as a candidate, the next finds the name already there, drops the queue
                // and clears the name.
                if (queue.Remove() == true && queueNameRemoveCandidates.Add(queue.Name) == false)
                {
                    queues.Remove(queue);
                    queueNameRemoveCandidates.Remove(queue.Name);
                }
            }
        }

        public void Bind(INetMQBrokerClient client, long methodCallId, Queue queue, string[] keys)
        {
            // Arguments travel in the parameter array and are cast back in the same order on the
            // worker thread.
            worker.AddWorkItem(parameters => bind((INetMQBrokerClient)parameters[0], (long)parameters[1], (Queue)parameters[2], (string[])parameters[3]), new object[] { client, methodCallId, queue, keys });
        }

        void bind(INetMQBrokerClient client, long methodCallId, Queue queue, string[] keys)
        {
            // A queue already bound to another exchange is refused; binding again to this exchange
            // only adds keys.
            if (queue.BoundExchangeName != null && queue.BoundExchangeName.Equals(Name) == false)
            {
                client.QueueNotBound(methodCallId, Name, queue.Name, 32);
                return;
            }

            if (keys != null && keys.Length > 0)
            {
                foreach (string key in keys)
                {
                    if (queues.TryGetValue(key, out HashSet<Queue> keyQueues) == false)
                    {
                        keyQueues = new HashSet<Queue>();
                        queues[key] = keyQueues;
                    }
                    keyQueues.Add(queue);
                }
            }
            else
            {
                // No keys means the queue takes every message regardless of its key.
                allKeysQueues.Add(queue);
            }
            queue.BoundExchangeName = Name;
            anyQueueWasBound = true;
            client.QueueBound(methodCallId, Name, queue.Name);
        }

        public void Unbind(INetMQBrokerClient client, long methodCallId, Queue queue, string[] keys)
        {
            worker.AddWorkItem(parameters => unbind((INetMQBrokerClient)parameters[0], (long)parameters[1], (Queue)parameters[2], (string[])parameters[3]), new object[] { client, methodCallId, queue, keys });
        }

        void unbind(INetMQBrokerClient client, long methodCallId, Queue queue, string[] keys)
        {
            // An unbound queue is refused; otherwise it is removed from the given keys, or from
            // every key when keys is null.
            if (queue.BoundExchangeName == null)
            {
                client.QueueNotUnbound(methodCallId, Name, queue.Name, 33);
                return;
            }

            try
            {
                // Already on the worker thread, so RemoveQueue runs its item inline instead of
                // waiting on itself.
                RemoveQueue(queue, keys);
            }
            finally
            {
                // Sent from finally, so the client is answered even if removal throws.
                client.QueueUnbound(methodCallId, Name, queue.Name);
            }
        }

        /// <summary>
        /// Blocks until the worker has run the removal; returns true when no keyed bindings remain,
        /// whatever no-key queues are left.
        /// </summary>
        public bool RemoveQueue(Queue queue, string[] keys)
        {
            using (AutoResetEvent finishedEvent = new AutoResetEvent(false))
            {
                bool result = false;
                worker.AddWorkItem(parameters =>
                {
                    // The no-key binding is dropped whichever keys are given.
                    if (allKeysQueues.Remove(queue) == true)
                    {
                        queue.BoundExchangeName = null;
                    }

                    foreach (KeyValuePair<string, HashSet<Queue>> keyQueues in queues.ToArray())
                    {
                        // Null keys removes the queue from every key; otherwise only from the
                        // listed keys, matched ordinally.
                        if (keys == null || keys.Contains(keyQueues.Key, StringComparer.Ordinal) == true)
                        {
                            if (keyQueues.Value.Remove(queue) == true)
                            {
                                if (keyQueues.Value.Count == 0)
                                {
                                    queues.Remove(keyQueues.Key);
                                }
                                queue.BoundExchangeName = null;
                            }
                        }
                    }
                    // Restores the name cleared above when the queue is still bound elsewhere.
                    // Example: bound under a and b, removing key a clears the name, finds the
                    // queue under b and restores it; the result is false because b remains.
                    if (allKeysQueues.Contains(queue) || queues.Values.Any(q => q.Contains(queue)))
                    {
                        queue.BoundExchangeName = Name;
                    }
                    result = queues.Count == 0;
                    finishedEvent.Set();
                }, null);
                finishedEvent.WaitOne();
                return result;
            }
        }

        public bool IsReceiverAvailable(string key)
        {
            // A copy, so adding the key's queues leaves the no-key set unchanged; a null or
            // unknown key checks only the no-key queues.
            HashSet<Queue> allQueues = new HashSet<Queue>(allKeysQueues);
            if (key != null && queues.TryGetValue(key, out HashSet<Queue> keyQueues) == true)
            {
                foreach (Queue queue in keyQueues)
                {
                    allQueues.Add(queue);
                }
            }
            return allQueues.Any(queue => queue.IsReceiverAvailable());
        }

        public void Publish(MessageData message)
        {
            worker.AddWorkItem(parameters => publish((MessageData)parameters[0]), new object[] { message });
        }

        void publish(MessageData message)
        {
            // The set removes duplicates, so a queue bound both without keys and under this key
            // gets the message once.
            HashSet<Queue> allQueues = new HashSet<Queue>(allKeysQueues);
            if (message.Key != null && queues.TryGetValue(message.Key, out HashSet<Queue> keyQueues) == true)
            {
                foreach (Queue queue in keyQueues)
                {
                    allQueues.Add(queue);
                }
            }

            if (allQueues.Count > 0)
            {
                // Raised to at least the number of target queues, never lowered. Example: a count
                // of 1 with three target queues becomes 3.
                message.QueueReceiverCount = Math.Max(message.QueueReceiverCount, allQueues.Count);
                foreach (Queue queue in allQueues)
                {
                    // The same message object is handed to each queue.
                    queue.Publish(message);
                }
            }
            else
            {
                // With no target queue the sender is told only when bit 2 of NotifyFlags is set;
                // otherwise nothing further happens.
                if ((message.NotifyFlags & 2) != 0)
                {
                    message.SendingClient.MessageNotDelivered(message.SendingClientMessageId, 31);
                }
            }
        }
        #endregion
    }
}
