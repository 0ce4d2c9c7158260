/*
 * Routes messages published on one in-process exchange to subscribed callbacks, matching them by
 * routing key. Publish turns getNow into a consumer deadline and a processing deadline and passes
 * the message to processMessage, either on the caller's thread or on a Task. Without receive-all,
 * consumers move between waitingConsumers and processingConsumers under the access lock. A message
 * with no idle match is tried again on the thread pool after the availability event fires or 500
 * ms pass, until a deadline passes or Shutdown is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.communication.inMemory
{
    /// <summary>
    /// In-process exchange. Without receive-all, each message goes to one idle consumer whose keys
    /// match; with receive-all, every consumer whose keys match gets it.
    /// </summary>
    internal sealed class Exchange
    {
        private sealed class Consumer
        {
            public string[] Keys { get; set; }
            public Action<object> MessageConsumer { get; set; }
            public bool ReceiveExclusive { get; set; }
        }

        /// <summary>
        /// Milliseconds added to the publish time to give the processing deadline;
        /// waitForExchangeTimeout does the same for the consumer deadline.
        /// </summary>
        private readonly int messageTtl;
        private readonly bool receiveAllMessages;
        private readonly Func<DateTime> getNow;
        private readonly bool synchronousProcessing;
        private readonly int waitForExchangeTimeout;
        private readonly IThreadPool threadPool;
        private readonly string exchangeName;
        /// <summary>
        /// Guards both consumer lists, which Subscribe, Unsubscribe, HasConsumer and processMessage
        /// all read or change; a consumer sits in at most one of the two lists.
        /// </summary>
        private readonly object access = new object();
        private readonly List<Consumer> processingConsumers = new List<Consumer>();
        /// <summary>
        /// A manual-reset event, so once Shutdown sets it, every later retry wait sees it at once
        /// and drops its message.
        /// </summary>
        private readonly ManualResetEvent shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set whenever a consumer is added or goes back to waiting, and reset once the waiting
        /// list is empty; being auto-reset, each Set releases one waiting retry.
        /// </summary>
        private readonly AutoResetEvent waitingConsumerAvailable = new AutoResetEvent(false);
        private readonly List<Consumer> waitingConsumers = new List<Consumer>();

        public Exchange(IThreadPool threadPool, string exchangeName,
            bool synchronousProcessing, int waitForExchangeTimeout, int messageTtl, bool receiveAllMessages, Func<DateTime> getNow)
        {
            this.synchronousProcessing = synchronousProcessing;
            this.waitForExchangeTimeout = waitForExchangeTimeout;
            this.messageTtl = messageTtl;
            this.receiveAllMessages = receiveAllMessages;
            this.getNow = getNow;
            this.threadPool = threadPool;
            this.exchangeName = exchangeName;
        }

        public void Shutdown()
        {
            shutdownEvent.Set();
        }

        /// <summary>
        /// Checks busy and idle consumers alike with ordinal comparison; a null key matches no
        /// consumer here, unlike in processMessage.
        /// </summary>
        public bool HasConsumer(string key)
        {
            lock (access)
                return
                    processingConsumers.Any(consumer => consumer.Keys != null && consumer.Keys.Any(k => k.Equals(key, StringComparison.Ordinal)))
                    || waitingConsumers.Any(consumer => consumer.Keys != null && consumer.Keys.Any(k => k.Equals(key, StringComparison.Ordinal)));
        }

        public void Publish<TMessage>(TMessage message, string key = null, Action<TMessage, int> messageNotDeliverableHandler = null)
        {
            if (synchronousProcessing)
            {
                var publishNow = getNow();
                // Runs on the caller's thread, so the first attempt, including the consumer
                // callback, ends before Publish returns; any retry still goes to the thread pool.
                processMessage(message, key, publishNow.AddMilliseconds(waitForExchangeTimeout),
                    publishNow.AddMilliseconds(messageTtl), (msg, err) => messageNotDeliverableHandler?.Invoke((TMessage) msg, err));
            }
            else
                Task.Run(() =>
                {
                    // In this branch the deadlines are measured from when the task starts, not
                    // from the Publish call.
                    var publishNow = getNow();
                    processMessage(message, key, publishNow.AddMilliseconds(waitForExchangeTimeout),
                        publishNow.AddMilliseconds(messageTtl), (msg, err) => messageNotDeliverableHandler?.Invoke((TMessage) msg, err));
                });
        }

        /// <summary>
        /// Makes one delivery attempt: it runs a consumer, fails the message, drops it on shutdown,
        /// or queues another attempt of itself.
        /// </summary>
        private void processMessage(object message, string key, DateTime maxWaitTimeForConsumer, DateTime maxWaitTimeForProcessing, Action<object, int> messageNotDeliverableHandler)
        {
            if (!receiveAllMessages)
            {
                Consumer currentConsumer = null;
                var hasConsumer = false;
                lock (access)
                {
                    // A null key matches any consumer. A consumer subscribed with null keys
                    // matches only a null key.
                    currentConsumer =
                        waitingConsumers
                            .FirstOrDefault(c => key == null || (c.Keys != null && c.Keys.Contains(key)));

                    if (currentConsumer != null)
                    {
                        waitingConsumers.Remove(currentConsumer);
                        processingConsumers.Add(currentConsumer);
                        // Reset only when no idle consumer is left, so a retrying message is not
                        // woken while no consumer is idle.
                        if (waitingConsumers.Count == 0)
                            waitingConsumerAvailable.Reset();
                    }
                    else hasConsumer = processingConsumers.Any(c => key == null || (c.Keys != null && c.Keys.Contains(key)));
                }

                if (currentConsumer != null)
                    try
                    {
                        currentConsumer.MessageConsumer(message);
                    }
                    finally
                    {
                        // Runs even if the consumer throws. If Unsubscribe removed the consumer
                        // during the call, Remove returns false and it is not put back.
                        lock (access)
                            if (processingConsumers.Remove(currentConsumer))
                            {
                                waitingConsumers.Add(currentConsumer);
                                waitingConsumerAvailable.Set();
                            }
                    }
                else
                {
                    // Example with the 10 s and 60 s the in-memory bus passes: published at t, a
                    // message with no matching consumer at all fails after t+10 s with code 5; if
                    // a matching consumer exists but stays busy, retries go on until t+60 s and
                    // then fail with code 4.
                    var now = getNow();

                    // a message is discarded after TTL is exceeded, or if no consumer has subscribed for TTL or exchange timeout
                    if ((maxWaitTimeForConsumer < now && !hasConsumer) || maxWaitTimeForProcessing < now)
                    {
                        messageNotDeliverableHandler?.Invoke(message, hasConsumer ? 4/*REPLY_CONSUMER_DEPLOYMENT_DELETED*/ :  5/*NO_ROUTE*/);
                        // Thrown on the thread running this attempt, which after the first attempt
                        // is the one threadPool chose, not the publisher's.
                        throw new Exception($"No consumer available for exchange {exchangeName} and key = {key}");
                    }
                
                    // WaitAny returns 1 only for the shutdown event; a signal on
                    // waitingConsumerAvailable (0) and the 500 ms timeout both lead to a new
                    // attempt.
                    if (WaitHandle.WaitAny(new WaitHandle[] {waitingConsumerAvailable, shutdownEvent}, 500) == 1)
                    {
                        return;
                    }

                    // The new attempt keeps the original deadlines, so retrying never extends a
                    // message's life.
                    threadPool.QueueUserWorkItem<object>(_ => processMessage(message, key, maxWaitTimeForConsumer, maxWaitTimeForProcessing, messageNotDeliverableHandler), null, ThreadPoolService.Priority.Normal);
                }
            }
            else
            {
                // Works on a snapshot, so consumers run outside the lock and may subscribe or
                // unsubscribe during the call. Keys match as they do without receive-all.
                List<Consumer> consumers;
                lock (access)
                    consumers = waitingConsumers.Union(processingConsumers).Where(c => key == null || (c.Keys != null && c.Keys.Contains(key))).ToList();
                
                // Consumers run one after another on this thread; an exception from one stops
                // delivery to the rest of the snapshot.
                foreach (var consumer in consumers)
                    consumer.MessageConsumer(message);
            }
        }

        /// <summary>
        /// Adds the callback as an idle consumer and wakes one waiting message. Every subscription
        /// returns 0, and removal is done by keys in Unsubscribe.
        /// </summary>
        public int Subscribe<TMessage>(Action<TMessage> consumer, string[] keys = null, bool receiveExclusive = false)
        {
            lock (access)
            {
                // Exclusivity applies per key: a new exclusive consumer is blocked by any existing
                // consumer that shares a key, and an existing exclusive one blocks any new one.
                if (waitingConsumers.Any(c => (receiveExclusive || c.ReceiveExclusive) && c.Keys.Intersect(keys).Any()) ||
                    processingConsumers.Any(c => (receiveExclusive || c.ReceiveExclusive) && c.Keys.Intersect(keys).Any()))
                    throw new AccessViolationException($"The exchange {exchangeName} is exclusive");

                waitingConsumers
                    .Add(
                        new Consumer
                        {
                            Keys = keys,
                            MessageConsumer = msg => consumer((TMessage) msg),
                            ReceiveExclusive = receiveExclusive
                        });

                waitingConsumerAvailable.Set();
            }

            return 0;
        }

        public void Unsubscribe(int consumerId, string[] keys)
        {
            lock (access)
            {
                // With no keys given, consumers subscribed with null keys are removed, because
                // removeConsumerKeys turns their null key list into an empty one.
                keys = keys ?? new[] {string.Empty};
                waitingConsumers.RemoveAll(consumer => removeConsumerKeys(consumer, keys));
                processingConsumers.RemoveAll(consumer => removeConsumerKeys(consumer, keys));
                if (waitingConsumers.Count == 0)
                    waitingConsumerAvailable.Reset();
            }
        }

        /// <summary>
        /// Strips the given keys from the consumer in place and reports whether none are left, so
        /// RemoveAll drops only consumers with no keys remaining. Example: keys {a, b} with {a}
        /// removed leaves {b}, and the consumer stays.
        /// </summary>
        private bool removeConsumerKeys(Consumer consumer, string[] keys)
        {
            consumer.Keys = consumer.Keys?.Where(key => !keys.Contains(key))?.ToArray() ?? new string[0];
            return consumer.Keys.Length == 0;
        }
    }
}
