/*
 * Creates threads that, while running, register a name and a thread chain entry and remove both
 * when their action ends, even if it throws. Create methods return unstarted threads and Start
 * methods start them. With systemContext, StartThread instead queues the request for a background
 * creator thread started in Load, and blocks until that thread has created and started it. Exit
 * signals the creator loop to stop, waits briefly and disposes the events, so system-context
 * starts only complete between Load and Exit.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.threads;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace welvanix.core.framework.services.threads;

public sealed class ThreadCreatorService : Service, IThreadCreator
{
    private readonly ConcurrentQueue<ThreadRequestData>    requests = new ConcurrentQueue<ThreadRequestData>();
    /// <summary>
    /// Maps each thread currently inside startAction, or named by SetCurrentThreadName, to its
    /// name; the Threads property reads from it.
    /// </summary>
    private readonly ConcurrentDictionary<Thread, string>  threads  = new ConcurrentDictionary<Thread, string>();
    
    private Thread            creatorThread;
    private ManualResetEvent  exitEvent;
    private AutoResetEvent    newRequestEvent;

    [InjectedService(RunLevel.Load)]
    private IThreadChain threadChain;

    // ================================================================================================
    public ThreadData[] Threads { get { return this.threads.Select(t => { return new ThreadData() { Name = t.Value, ManagedThreadId = t.Key.ManagedThreadId, ThreadState = t.Key.ThreadState, Priority = t.Key.Priority }; }).ToArray(); } }

    public void SetCurrentThreadName(String newName)
    {
        threads[Thread.CurrentThread] = newName;
    }
    public Thread CreateThread(Action action, Boolean background = false,ThreadPriority priority = ThreadPriority.Normal, String name = null)
    {
        // The parent is captured here on the calling thread, because inside the lambda
        // Thread.CurrentThread would be the new thread itself.
        Thread parentThread = Thread.CurrentThread;
        return new Thread(() => { startAction(action, name, parentThread); })
        {
            IsBackground = background,
            Priority     = priority
        };
    }
    public Thread StartThread(Action action, Boolean background = false, ThreadPriority priority = ThreadPriority.Normal, bool systemContext=false, String name = null)
    {
        if (systemContext)
        {
            // this is a request the service must process by itself !
            using (ThreadRequestData requestData = new() { Name = name,  Action = action, Background = background, Priority = priority, CurrentThread = Thread.CurrentThread })
            {
                this.requests.Enqueue(requestData);
                newRequestEvent.Set();
                // Waits with no timeout until processRequests sets ResultReady, so this only
                // returns while the creator thread is running.
                requestData.ResultReady.WaitOne();
                // Result is read before the using block disposes the request and its ResultReady
                // event.
                return requestData.Result!;
            }
        }
        else
        {
            Thread parentThread = Thread.CurrentThread;
            Thread newThread = new Thread(() => { startAction(action, name, parentThread); })
            {
                IsBackground = background,
                Priority = priority
            };
            newThread.Start();

            return newThread;
        }
    }

    public Thread CreateParameterizedThread<T>(Action<T> action, Boolean background = false, ThreadPriority priority = ThreadPriority.Normal, String name = null)
    {
        Thread parentThread = Thread.CurrentThread;
        // The object passed to Thread.Start is cast to T inside the new thread, so an argument of
        // the wrong type makes the cast throw there, not in the caller.
        Thread newThread = new Thread( (object param) =>
        {
            startAction(new Action(  () => { action((T)param); }), name, parentThread );
        })
        {
            IsBackground = background,
            Priority = priority
        };

        return newThread;
    }
    public Thread StartParameterizedThread<T>(Action<T> action, T parameter, Boolean background = false, ThreadPriority priority = ThreadPriority.Normal, String name = null)
    {
        Thread parentThread = Thread.CurrentThread;
        Thread newThread = new Thread((object param) =>
          {
              startAction(new Action(() => { action((T)param); }), name, parentThread);
          })
        {
            IsBackground = background,
            Priority = priority
        };
        newThread.Start(parameter);
        return newThread;
    }

    // ================================================================================================
    protected override void Load()
    {
		base.Load();
        // Both events are created before the creator thread starts, because processRequests uses
        // them immediately.
        this.newRequestEvent = new AutoResetEvent(false);
        this.exitEvent       = new ManualResetEvent(false);

        this.creatorThread   = new Thread(this.processRequests)
        {
            IsBackground = true
        };
        this.creatorThread.Start();
    }
    protected override void Exit()
    {
		base.Exit();
        exitEvent.Set();
        // Join waits at most 100 ms, and the events are disposed afterwards whether or not the
        // thread has ended.
        this.creatorThread.Join(100);

        this.exitEvent.Dispose();
        this.newRequestEvent.Dispose();
    }

    // ================================================================================================
    private void processRequests()
    {
        WaitHandle[] events = [this.exitEvent,this.newRequestEvent];
        // WaitAny returns the lowest signalled index, so once exitEvent (index 0) is set the loop
        // ends even if a request is also pending.
        while (WaitHandle.WaitAny(events,-1) == 1)
        {
            LogDebug("processRequests: New Request");
            // An AutoResetEvent collapses several Set calls into one wake-up, so each wake-up
            // drains the whole queue.
            while(this.requests.TryDequeue(out ThreadRequestData? request))
            {
                LogDebug("processRequests: Create new Thread");
                request.Result = new Thread(() => { startAction(request.Action!, request.Name, request.CurrentThread!); })
                {
                    IsBackground = request.Background,
                    Priority = request.Priority
                };
                LogDebug("processRequests: Thread start");
                request.Result.Start();
                // Start returns once the thread is running; its action may still be executing when
                // ResultReady is set.
                LogDebug("processRequests: Thread finished");

                request.ResultReady.Set();
            }
        }
    }
    
    private void startAction(Action action, String? name, Thread parentThread)
    {
        // This runs on the new thread, so the chain and name are recorded under its own identity
        // before the action starts.
        threadChain.CreateThreadChain(parentThread);
        threads[Thread.CurrentThread] = name!;
        try
        {
            action();
        }
        finally
        {
            this.threadChain.RemoveThreadChain();
            threads.TryRemove(Thread.CurrentThread,out String _);
        }
    }

    // ================================================================================================
    private sealed class ThreadRequestData:IDisposable
    {
        public String?             Name          { get; set; }
        public Action?             Action        { get; set; }
        public Boolean             Background    { get; set; }
        public ThreadPriority      Priority      { get; set; }
        public Thread?             CurrentThread { get; set; }
        public Thread?             Result        { get; set; }
        /// <summary>
        /// Releases ResultReady, the event the creator thread sets once Result holds the started
        /// thread.
        /// </summary>
        public void Dispose()
        {
            this.ResultReady.Dispose();
        }

        public ManualResetEvent    ResultReady   { get; } = new ManualResetEvent(false);
    }
}
