/*
 * Runs work items on fixed-size pools of dedicated threads, one pool per Priority, plus
 * short-lived pools created for single ForEach calls. Each pool starts threads lazily, up to its
 * cap, as queued plus executing work grows, and a thread exits after it has been idle for
 * MaxPoolIdleTimeOut milliseconds. QueueUserWorkItem puts one action on a pool. ForEach queues one
 * action per item and blocks the caller until all of them finish, and it tracks the threads that
 * run shared ForEach items so that a ForEach started from one of them runs inline. Load builds the
 * pools, so it must run before the other members.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace welvanix.core.framework.services.threads
{
    public sealed class ThreadPoolService : Service, IThreadPool
    {
        /// <summary>
        /// Clamp range for the per-pool caps set through MaxThreadCount.
        /// </summary>
        private const int ThreadCountMinLimit = 16;
        private const int ThreadCountMaxLimit = 256;
        private const int ThreadIdleTimeOutMinLimit = 1000;    // in milliseconds (= 1 second)
        private const int ThreadIdleTimeOutMaxLimit = 600000;  // in milliseconds (= 10 minutes)
        /// <summary>
        /// Initial idle timeout of every new pool, including the pools created for ForEachSeparate.
        /// </summary>
        private const int ThreadIdleTimeOutDefault = 120000;   // in milliseconds (= 2 minutes)

        /// <summary>
        /// Built in Load with every Priority except ForEachSeparate, so looking up that key here
        /// throws KeyNotFoundException.
        /// </summary>
        private Dictionary<Priority, ThreadPool> threadPools;
        /// <summary>
        /// ForEachSeparate pools that are running right now, kept so LoadStates can report them.
        /// Access is guarded by locking the list itself.
        /// </summary>
        private readonly List<ThreadPool> forEachThreadPools = new List<ThreadPool>();
        /// <summary>
        /// Managed thread ids currently running an item of a shared-pool ForEach. executeForEach
        /// checks this set to choose between queuing and running inline.
        /// </summary>
        private readonly HashSet<int> sharedForEachThreadIds = new HashSet<int>();
        [InjectedService(RunLevel.Load)] private IThreadChain threadChain;
        [InjectedService(RunLevel.Load)] private IThreadCreator threadCreator;

        public enum Priority
        {
            High,
            Normal,
            Low,
            ForEachShared,
            InterProcessCommunication,
            ForEachSeparate
        }

        /// <summary>
        /// One queued work item: the action wrapped as Action&lt;object&gt;, its state, the queuing
        /// thread, and a stopwatch started at enqueue to measure how long the item waited.
        /// </summary>
        private sealed class Task
        {
            /// <summary>
            /// Method of the caller's typed delegate, kept because Action wraps that delegate in a
            /// lambda, and the lambda's method would name the wrapper instead.
            /// </summary>
            private readonly MethodInfo originalActionInfo;

            public Task(Stopwatch stopwatch, string name, Action<object> action, object state, MethodInfo originalActionInfo, Thread parentThread)
            {
                Stopwatch = stopwatch;
                Name = name;
                Action = action;
                State = state;
                this.originalActionInfo = originalActionInfo;
                ParentThread = parentThread;
            }

            public override string ToString()
            {
                // Used in the unhandled-exception diagnostic. For example, a delegate for method
                // Run with state 5 yields the declaring type's full name followed by .Run(5).
                return $"{originalActionInfo.DeclaringType}.{originalActionInfo.Name}({State})";
            }

            public Stopwatch Stopwatch { get; }
            public string Name { get; }
            public Action<object> Action { get; }
            public object State { get; }
            public Thread ParentThread { get; }
        }

        /// <summary>
        /// A bounded set of worker threads that share one FIFO queue. All access to the queue, the
        /// sets and the counter happens under the access lock.
        /// </summary>
        private sealed class ThreadPool : IDisposable
        {
            private readonly ServiceManager serviceManager;
            private readonly Priority priority;
            private int maxThreads;
            /// <summary>
            /// Mirrors executingTasks.Count; waiting plus executing is the demand passed to
            /// startThreads.
            /// </summary>
            private int executingTaskCount;
            private readonly ThreadPriority threadPriority;
            private readonly IThreadChain threadChain;
            private readonly IThreadCreator threadCreator;
            /// <summary>
            /// Order matters: WaitAny returns the lowest signalled index, so index 0
            /// (newTaskAvailable) wins over shutdown, and workers keep draining queued tasks after
            /// shutdown is signalled.
            /// </summary>
            private readonly WaitHandle[] waitHandles;
            /// <summary>
            /// Set once by Shutdown. It also stops exiting workers from starting replacements.
            /// </summary>
            private bool isShutdownRequested;

            private readonly object access = new object();
            private readonly Queue<Task> waitingTasks = new Queue<Task>(4096);
            private readonly HashSet<Task> executingTasks = new HashSet<Task>();
            /// <summary>
            /// Auto-reset, so each Set releases a single waiting worker, and several Sets made
            /// before any worker wakes count as one.
            /// </summary>
            private readonly AutoResetEvent newTaskAvailable = new AutoResetEvent(false);
            private readonly ManualResetEvent shutdownEvent = new ManualResetEvent(false);
            private readonly List<Thread> threads = new List<Thread>(256);

            public ThreadPool(ServiceManager serviceManager, int maxThreads, ThreadPriority threadPriority, Priority priority, IThreadChain threadChain, IThreadCreator threadCreator)
            {
                executingTaskCount = 0;
                MaxPoolIdleTimeOut = ThreadIdleTimeOutDefault;

                this.serviceManager = serviceManager;
                this.maxThreads = maxThreads;
                this.threadPriority = threadPriority;
                this.priority = priority;
                this.threadChain = threadChain;
                this.threadCreator = threadCreator;

                waitHandles = new WaitHandle[] { newTaskAvailable, shutdownEvent };
            }

            public int MaxPoolThreadCount
            {
                get
                {
                    return maxThreads;
                }
                set
                {
                    // Raising the cap starts extra threads at once if pending work needs them.
                    // Lowering it stops no running thread; it only limits later growth.
                    maxThreads = value;
                    lock (access)
                    {
                        startThreads(waitingTasks.Count + executingTaskCount);
                    }
                }
            }

            public int MaxPoolIdleTimeOut { get; set; }

            /// <summary>
            /// Wraps the typed action in an Action&lt;object&gt; that casts the state back to
            /// TData, grows the thread set to cover the new demand, and signals a worker after the
            /// lock is released.
            /// </summary>
            public void QueueUserWorkItem<TData>(String name, Action<TData> action, TData state = default(TData))
            {
                lock (access)
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    waitingTasks.Enqueue(new Task(stopwatch, name, data => action.Invoke((TData)data), state, action.Method, Thread.CurrentThread));
                    startThreads(waitingTasks.Count + executingTaskCount);
                }
                newTaskAvailable.Set();
            }

            public void Shutdown(TimeSpan timeout)
            {
                // A second call throws, and this includes Dispose after an explicit Shutdown.
                if (isShutdownRequested)
                    throw new InvalidOperationException("The ThreadPool is already shutting down");
                isShutdownRequested = true;

                Thread[] threadArray;
                lock (access)
                {
                    // Make a copy of the thread array,
                    // so we do not join with a collection that can change,
                    // or hold the lock while joining.
                    threadArray = threads.ToArray();
                }

                if (threadArray.Length != 0)
                {
                    // Idle workers wake on this and exit. A worker still running a task finishes
                    // it, then sees the event on its next wait.
                    shutdownEvent.Set();

                    Parallel.ForEach(threadArray, thread =>
                    {
                        try
                        {
                            // Threads are joined in parallel, each with its own timeout. A thread
                            // still alive after the timeout is interrupted and then aborted, and
                            // any exception is swallowed.
                            if (!thread.Join(timeout))
                            {
                                thread.Interrupt();
                                if (!thread.Join(TimeSpan.Zero))
                                    thread.Abort();
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    });
                }
            }

            public override string ToString()
            {
                lock (access)
                {
                    var executingTasksText = (executingTasks.Count == 0) ? string.Empty : $";  Currently executing: {executingTasks.Count}";
                    // For example, 3 running tasks of 16 allowed and 10 queued gives "Executing
                    // tasks =  3/ 16, Waiting tasks = 10;  Currently executing: 3".
                    return $"Executing tasks = {executingTaskCount,2}/{maxThreads,3}, Waiting tasks = {waitingTasks.Count}{executingTasksText}";
                }
            }

            public void Dispose()
            {
                // With a zero timeout, threads that have not already finished are interrupted and
                // aborted at once.
                Shutdown(TimeSpan.Zero);
            }

            /// <summary>
            /// The caller must hold access. Creates threads until the count reaches the smaller of
            /// the cap and neededThreadCount. For example, with cap 16, 3 waiting, 2 executing and
            /// 2 threads, it creates 3 new threads.
            /// </summary>
            private void startThreads(int neededThreadCount)
            {
                while (threads.Count < Math.Min(maxThreads, neededThreadCount))
                {
                    try
                    {
                        var thread = threadCreator.CreateThread(executeTasks, true, threadPriority, "ThreadPool(idle)");
                        thread.Start();
                        threads.Add(thread);
                    }
                    catch (OutOfMemoryException)
                    {
                        // On OutOfMemoryException the cap drops to two thirds of the current
                        // thread count, at least 1, which ends the loop whenever a thread already
                        // exists. For example, 30 threads lowers maxThreads to 20.
                        maxThreads = Math.Max(1, (2 * threads.Count) / 3);
                    }
                }
            }

            /// <summary>
            /// Worker body. Each pass waits for a signal, and a timeout or shutdown (WaitAny not
            /// returning 0) ends the loop, so an idle thread retires after MaxPoolIdleTimeOut.
            /// </summary>
            private void executeTasks()
            {
                try
                {
                    Task task = null;

                    while (WaitHandle.WaitAny(waitHandles, MaxPoolIdleTimeOut, false) == 0)
                    {
                        lock (access)
                        {
                            if (waitingTasks.Count > 0)
                            {
                                task = waitingTasks.Dequeue();

                                executingTasks.Add(task);
                                ++executingTaskCount;

                                // Passes the wake-up on so that another worker picks up the rest
                                // of the queue, because queued Sets may have collapsed into a
                                // single signal.
                                if (waitingTasks.Count > 0)
                                    newTaskAvailable.Set();
                            }
                        }

                        if (task != null)
                        {
                            try
                            {
                                task.Stopwatch.Stop();
                                // A queue wait longer than 5 seconds is logged as a diagnostic.
                                // The task then runs with its parent thread's chain and a thread
                                // name built from the task name.
                                if (task.Stopwatch.Elapsed > TimeSpan.FromSeconds(5))
                                    serviceManager.LogDiagnostic(nameof(ThreadPool), $"Long duration between enqueue and dequeue user work item for priority {priority}: {task.Stopwatch.Elapsed}");

                                threadChain.CreateThreadChain(task.ParentThread);
                                threadCreator.SetCurrentThreadName("ThreadPool(" + task.Name + ")");

                                task.Action(task.State);
                            }
                            catch (ThreadAbortException e)
                            {
                                // An aborted task cancels the abort, logs at debug level and ends
                                // this worker. The inner finally still cleans up, and the outer
                                // finally removes the thread and may start a replacement.
                                Thread.ResetAbort();
                                serviceManager.GetFeature<ILogger>(true, false).Debug(nameof(ThreadPool), e.Message);
                                return;
                            }
                            catch (Exception e)
                            {
                                // Any other exception is logged to both the diagnostics and the
                                // logger, and the worker keeps serving the queue.
                                var diagnostic = $"Unhandled exception during execution of {task}: {e}";
                                serviceManager.LogDiagnostic(nameof(ThreadPool), diagnostic);
                                serviceManager.GetFeature<ILogger>(true, false).Error(nameof(ThreadPool), diagnostic);
                            }
                            finally
                            {
                                // Runs on every outcome, so the executing count, the thread chain
                                // and the thread name are restored before the next wait.
                                lock (access)
                                {
                                    executingTasks.Remove(task);
                                    --executingTaskCount;
                                }
                                threadChain.RemoveThreadChain();
                                threadCreator.SetCurrentThreadName("ThreadPool(idle)");
                                task = null;
                            }
                            // Restores the pool's thread priority in case the task changed it.
                            Thread.CurrentThread.Priority = threadPriority;
                        }
                        else if (isShutdownRequested)
                        {
                            // The worker woke with nothing to take during shutdown, so it
                            // re-signals to wake another waiting worker, then exits.
                            newTaskAvailable.Set();
                            return;
                        }
                    }
                }
                finally
                {
                    // Replaces this thread if it left while work was still queued and the pool is
                    // not shutting down, for example when an idle timeout races a new enqueue.
                    lock (access)
                    {
                        threads.Remove(Thread.CurrentThread);
                        if (!isShutdownRequested && waitingTasks.Count > 0)
                            startThreads(waitingTasks.Count + executingTaskCount);
                    }
                }
            }
        }

        /// <summary>
        /// Pool caps scale with Environment.ProcessorCount. With 4 processors, High gets 4, Normal
        /// 64, Low 8, ForEachShared 4 and InterProcessCommunication 8. Every pool starts with no
        /// threads.
        /// </summary>
        protected override void Load()
        {
            base.Load();

            threadPools = new Dictionary<Priority, ThreadPool>
            {
                { Priority.High, new ThreadPool(ServiceManager, Environment.ProcessorCount, ThreadPriority.AboveNormal, Priority.High, threadChain, threadCreator) },
                { Priority.Normal, new ThreadPool(ServiceManager, Environment.ProcessorCount * 4 * 4, ThreadPriority.Normal, Priority.Normal, threadChain, threadCreator) },
                { Priority.Low, new ThreadPool(ServiceManager, Environment.ProcessorCount * 2, ThreadPriority.BelowNormal, Priority.Low, threadChain, threadCreator) },
                { Priority.ForEachShared, new ThreadPool(ServiceManager, Environment.ProcessorCount, ThreadPriority.Normal, Priority.ForEachShared, threadChain, threadCreator) },
                { Priority.InterProcessCommunication, new ThreadPool(ServiceManager, Math.Max(8, Environment.ProcessorCount * 2), ThreadPriority.Normal, Priority.InterProcessCommunication, threadChain, threadCreator) }
            };
        }

        protected override void Shutdown()
        {
            // Shuts the fixed pools down concurrently, and each pool gives its threads 2 seconds
            // before interrupting them.
            Parallel.ForEach(threadPools.Values, pool => pool.Shutdown(TimeSpan.FromSeconds(2)));
        }

        /// <summary>
        /// The getter sums the caps of all five fixed pools, but the setter changes only High,
        /// Normal and Low. With 4 processors, setting 100 gives 25, 50 and 25, and the getter then
        /// returns 25+50+25+4+8 = 112.
        /// </summary>
        public int MaxThreadCount
        {
            get
            {
                var result = 0;
                foreach (var threadPool in threadPools.Values)
                {
                    result += threadPool.MaxPoolThreadCount;
                }
                return result;
            }
            set
            {
                // A quarter and a half of value, each clamped to 16..256. Setting 40 gives 10,
                // clamped to 16, for High and Low, and 20 for Normal.
                threadPools[Priority.High].MaxPoolThreadCount = threadPools[Priority.Low].MaxPoolThreadCount = Math.Min(ThreadCountMaxLimit, Math.Max(ThreadCountMinLimit, value / 4));
                threadPools[Priority.Normal].MaxPoolThreadCount = Math.Min(ThreadCountMaxLimit, Math.Max(ThreadCountMinLimit, value / 2));
            }
        }

        /// <summary>
        /// Clamped to 1000..600000 ms and applied to High, Normal and Low only, while the getter
        /// reports High. Setting 500 stores 1000. Workers read the new value on their next wait.
        /// </summary>
        public int MaxIdleTimeOut
        {
            get
            {
                return threadPools[Priority.High].MaxPoolIdleTimeOut;
            }
            set
            {
                var timeOut = Math.Min(ThreadIdleTimeOutMaxLimit, Math.Max(ThreadIdleTimeOutMinLimit, value));
                threadPools[Priority.High].MaxPoolIdleTimeOut = threadPools[Priority.Normal].MaxPoolIdleTimeOut = threadPools[Priority.Low].MaxPoolIdleTimeOut = timeOut;
            }
        }

        public IEnumerable<string> LoadStates
        {
            get
            {
                // Fixed pools first, then any ForEachSeparate pools in progress, each labelled
                // ForEach-dyn. Key names are left-aligned to 13 characters.
                var result = threadPools.Select(kvp => $"{kvp.Key,-13} -> {kvp.Value}").ToList();
                lock (forEachThreadPools)
                {
                    result.AddRange(forEachThreadPools.Select(tp => $"{"ForEach-dyn",-13} -> {tp}"));
                }
                return result;
            }
        }

        public void QueueUserWorkItem<TData>(Action<TData> action, TData state = default(TData), Priority priority = Priority.Normal)
        {
            // The task name is namespace.type.method of the delegate target. For a static method
            // Target is null, so the name starts with two dots. Passing ForEachSeparate throws,
            // since threadPools has no such key.
            threadPools[priority].QueueUserWorkItem(action.Target?.GetType().Namespace + '.' + action.Target?.GetType().Name + '.' + action.Method.Name, action, state);
        }

        /// <summary>
        /// Runs one ForEach item on a pool thread. With preventForEachNesting the thread id is
        /// listed while the item runs, so any ForEach it starts runs inline instead of queuing into
        /// a pool and then blocking on it.
        /// </summary>
        private void enumerableAction<TItem, TParameter>(Action<TItem, TParameter> action, TParameter parameter, int[] pendingActionCount, TItem item, ManualResetEvent actionFinished, bool preventForEachNesting)
        {
            if (preventForEachNesting)
            {
                lock (sharedForEachThreadIds)
                {
                    sharedForEachThreadIds.Add(Thread.CurrentThread.ManagedThreadId);
                }
            }
            try
            {
                action(item, parameter);
            }
            catch (Exception e)
            {
                LogError($"{item} -> {e}");
            }
            finally
            {
                if (preventForEachNesting)
                {
                    lock (sharedForEachThreadIds)
                    {
                        sharedForEachThreadIds.Remove(Thread.CurrentThread.ManagedThreadId);
                    }
                }
                // pendingActionCount is a one-element array, so every queued closure shares one
                // counter and one lock target. With count 3, the third finished item sees newCount
                // 0 and releases the waiting caller.
                lock (pendingActionCount)
                {
                    var newCount = Thread.VolatileRead(ref pendingActionCount[0]) - 1;
                    if (newCount <= 0)
                    {
                        try
                        {
                            actionFinished.Set();
                        }
                        catch
                        {
                            // ignore!
                        }
                    }
                    else
                    {
                        Thread.VolatileWrite(ref pendingActionCount[0], newCount);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once for null or empty items without calling action. maxThreads applies only
        /// to ForEachSeparate, and any other priority must be a key of threadPools.
        /// </summary>
        public void ForEach<TItem, TParameter>(IEnumerable<TItem> items, Action<TItem, TParameter> action, TParameter parameter = default(TParameter), Priority priority = Priority.ForEachShared, int maxThreads = 0)
        {
            if (items is null)
                return;

            // Materialized once, so the completion counter matches the number of items queued.
            var itemArray = items.ToArray();
            var count = itemArray.Length;
            if (count == 0)
                return;

            if (priority == Priority.ForEachSeparate)
            {
                // Creates a private pool for this call, capped at maxThreads (or ProcessorCount
                // when maxThreads <= 0) and listed in forEachThreadPools while it runs. Disposing
                // it shuts its threads down, and by then executeForEach has already waited for
                // every item.
                using (var threadPool = new ThreadPool(ServiceManager, (maxThreads <= 0) ? Environment.ProcessorCount : maxThreads, ThreadPriority.Normal, Priority.ForEachSeparate, threadChain, threadCreator))
                {
                    lock (forEachThreadPools)
                    {
                        forEachThreadPools.Add(threadPool);
                    }
                    try
                    {
                        // false: threads of a private pool are not listed, so a ForEach started
                        // from one of them queues normally.
                        executeForEach(action.Target?.GetType().Namespace + '.' + action.Target?.GetType().Name + '.' + action.Method.Name, action, parameter, count, itemArray, threadPool, false);
                    }
                    finally
                    {
                        lock (forEachThreadPools)
                        {
                            forEachThreadPools.Remove(threadPool);
                        }
                    }
                }
            }
            else
            {
                var threadPool = threadPools[priority];
                executeForEach(action.Target?.GetType().Namespace + '.' + action.Target?.GetType().Name + '.' + action.Method.Name, action, parameter, count, itemArray, threadPool, true);
            }
        }

        /// <summary>
        /// Queues every item and waits for the last one, unless the calling thread is itself
        /// running a shared ForEach item. In that case the items run one after another on the
        /// caller, each failure is logged and the loop continues.
        /// </summary>
        private void executeForEach<TItems, TParameter>(string name, Action<TItems, TParameter> action, TParameter parameter, int count, TItems[] itemArray, ThreadPool threadPool, bool preventForEachNesting)
        {
            using (var actionFinished = new ManualResetEvent(false))
            {
                var pendingActionCount = new[] { count };
                bool inSharedForEach;
                lock (sharedForEachThreadIds)
                {
                    // True when the caller is not running a shared ForEach item, which means the
                    // items are queued.
                    inSharedForEach = !sharedForEachThreadIds.Contains(Thread.CurrentThread.ManagedThreadId);
                }
                foreach (var item in itemArray)
                {
                    var item1 = item;
                    if (inSharedForEach)
                    {
                        threadPool.QueueUserWorkItem<object>(name, data => enumerableAction(action, parameter, pendingActionCount, item1, actionFinished, preventForEachNesting));
                    }
                    else
                    {
                        try
                        {
                            action(item, parameter);
                        }
                        catch (Exception e)
                        {
                            LogError($"{item} -> {e}");
                        }
                    }
                }
                // Blocks until enumerableAction counts the last item down; the event is disposed
                // only after this wait returns.
                if (inSharedForEach)
                    actionFinished.WaitOne();
            }
        }
    }
}
