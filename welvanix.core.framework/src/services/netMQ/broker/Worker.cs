/*
 * Runs queued actions one at a time on a single dedicated background thread, so code that submits
 * through it never touches its shared state from two threads at once. Callers hand actions to
 * AddWorkItem, which queues them and signals the thread, or runs them inline when already on that
 * thread. The thread drains the queue and sleeps on an event when it is empty. Dispose stops the
 * loop and waits for the thread before releasing the events.
 */
namespace welvanix.core.framework.services.netMQ.broker
{
    using welvanix.core.framework.services.netMQ.broker.status;
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public sealed class Worker : IDisposable
    {
        #region Variables
        /// <summary>
        /// Read by the worker loop without a lock; volatile makes a set from Dispose visible to
        /// that loop.
        /// </summary>
        volatile bool                                       isTerminated;
        /// <summary>
        /// AddWorkItem counts every submission here, directItemCount counts those run inline, and
        /// executedItemCount counts both inline and queued runs, so added minus executed is the
        /// number still waiting or in progress.
        /// </summary>
        long                                                addedItemCount;
        long                                                executedItemCount;
        long                                                directItemCount;
        readonly ConcurrentQueue<WorkItem>                  waitingWorkItems    = new ConcurrentQueue<WorkItem>();
        /// <summary>
        /// Auto-reset, so each Set wakes the waiting loop once; several Sets before a wait collapse
        /// into one, which loses nothing because the loop drains the queue before it waits again.
        /// </summary>
        readonly AutoResetEvent                             actionAdded         = new AutoResetEvent(false);
        readonly ManualResetEvent                           terminated          = new ManualResetEvent(false);
        /// <summary>
        /// Managed id of the worker thread, -1 until the thread has started; until then no caller
        /// matches it and every item is queued.
        /// </summary>
        int                                                 id = -1;
        #endregion

        #region Constructors
        public Worker(ThreadPriority priority = ThreadPriority.Normal, string tenantName = null, Func<Action, string, Thread> threadCreator = null)
        {
            Func<Action, string, Thread> creator = threadCreator ?? ((action, threadName) => new Thread(() => action()));
            Thread                       thread  = creator(work, $"netMQ worker for tenant {tenantName}");
            // Background, so this thread does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Priority = priority;
            thread.Start();
        }
        #endregion

        #region Methods
        public void Dispose()
        {
            // Set before waking the thread so the loop sees the flag when WaitOne returns; items
            // still queued at that point are not run.
            isTerminated = true;
            actionAdded.Set();
            // The handles are disposed only once the worker thread has ended: from an action on the worker thread
            // waiting would deadlock, and an action that does not end within the wait must not hold up the caller;
            // the handles are then left to finalization.
            if (Thread.CurrentThread.ManagedThreadId != id && terminated.WaitOne(5000))
            {
                actionAdded.Dispose();
                terminated.Dispose();
            }
        }

        public WorkerStatus GetStatus()
        {
            return new WorkerStatus { AddedItemCount = Interlocked.Read(ref addedItemCount), DirectItemCount = Interlocked.Read(ref directItemCount), ExecutedItemCount = Interlocked.Read(ref executedItemCount) };
        }

        public void AddWorkItem(Action<object[]> action, object[] parameters = null, bool continueWithCurrentThread = true)
        {
            Interlocked.Increment(ref addedItemCount);
            // Running inline on the worker thread lets an action submit an item and wait for it,
            // as Exchange.RemoveQueue does from unbind, without waiting on itself.
            if (continueWithCurrentThread && Thread.CurrentThread.ManagedThreadId == id)
            {
                executeAction(action, parameters);
                Interlocked.Increment(ref directItemCount);
            }
            else
            {
                waitingWorkItems.Enqueue(new WorkItem { Action = action, Parameters = parameters });
                actionAdded.Set();
            }
        }

        void work()
        {
            id = Thread.CurrentThread.ManagedThreadId;

            while (isTerminated == false)
            {
                if (waitingWorkItems.TryDequeue(out WorkItem workItem) == true)
                {
                    executeAction(workItem.Action, workItem.Parameters);
                }
                else
                {
                    // An item enqueued between the failed dequeue and this wait has already set
                    // the event, so the wait returns at once and the item is picked up.
                    actionAdded.WaitOne();
                }
            }

            // Dispose may close the event at any time after the loop has seen isTerminated.
            try
            {
                terminated.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void executeAction(Action<object[]> action, object[] parameters)
        {
            try
            {
                // Exceptions from the action are swallowed so one failing item cannot end the
                // loop, and the item still counts as executed.
                action(parameters);
            }
            catch
            {

            }
            Interlocked.Increment(ref executedItemCount);
        }
        #endregion

        #region Helper classes
        sealed class WorkItem
        {
            public Action<object[]> Action { get; set; }
            public object[] Parameters { get; set; }
        }
        #endregion
    }
}
