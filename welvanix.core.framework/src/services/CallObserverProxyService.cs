/*
 * Wraps a Service so that each proxied call runs on its own new background thread, while the
 * caller waits at most maxCallDuration. OnEnter creates an ObservedCall, OnInvoke runs it, and
 * OnExit or OnException disposes it, so every call releases its wait handle on both paths. The
 * ObservedCall carries the result or the exception from the worker thread back to the caller. On
 * timeout the call is logged through the ILogger feature when one is available, the worker is
 * interrupted, and the caller gets a TimeoutException even if the worker is still running.
 */
namespace welvanix.core.framework.services
{
    using welvanix.core.framework.interfaces.logging;

    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;

    /// <summary>
    ///     Will spawn a thread for every call on this service and kill the thread if call duration passed.
    ///     Performance warning: Create thread for every call. Use only for services that are not cpu critical!
    /// </summary>
    public sealed class CallObserverProxyService : BaseProxyService<CallObserverProxyService.ObservedCall>
    {
        private readonly TimeSpan maxCallDuration;

        private CallObserverProxyService(
            TimeSpan maxCallDuration,
            ServiceManager serviceManager,
            Service instance) : base(serviceManager, instance)
        {
            this.maxCallDuration = maxCallDuration;
        }

        /// <summary>
        /// The constructor is private, so this is the only way to build the proxy. It returns the
        /// transparent proxy typed as Service, which callers cast to the concrete service type.
        /// </summary>
        public static Service CreateProxy(TimeSpan maxCallDuration, ServiceManager serviceManager, Service instance)
        {
            return (Service)new CallObserverProxyService(maxCallDuration, serviceManager, instance).GetTransparentProxy();
        }

        protected override ObservedCall OnEnter(IMethodCallMessage methodCallMessage, MethodInfo methodInfo)
        {
            // The delegate calls the real instance directly by reflection, bypassing the proxy.
            // The worker thread is created here but not yet started.
            return new ObservedCall(ServiceManager, methodCallMessage, methodInfo, maxCallDuration, () => methodInfo.Invoke(ServiceInstance, methodCallMessage.Args));
        }

        protected override object OnInvoke(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, ObservedCall callContext, Service service)
        {
            callContext.ExecuteCall();
            if (callContext.Exception != null)
            {
                // This exception reaches Invoke's catch blocks, so OnException disposes the call
                // before it propagates. A TimeoutException from ExecuteCall also arrives here.
                throw callContext.Exception;
            }

            // This is null for void methods, and also when the worker was interrupted before
            // finishing.
            return callContext.ResultValue;
        }

        protected override void OnExit(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, ObservedCall callContext, object result)
        {
            callContext.Dispose();
            base.OnExit(methodCallMessage, methodInfo, callContext, result);
        }

        protected override void OnException(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, ObservedCall callContext, Exception exception)
        {
            callContext.Dispose();
            base.OnException(methodCallMessage, methodInfo, callContext, exception);
        }

        public sealed class ObservedCall : IDisposable
        {
            private readonly ServiceManager serviceManager;
            private readonly IMethodCallMessage methodCallMessage;
            private readonly MethodInfo methodInfo;
            private readonly Thread thread;
            private readonly TimeSpan maxCallDuration;

            /// <summary>
            /// Not readonly, because Dispose sets it to null. The worker reads it only under
            /// finishedAccess.
            /// </summary>
            private ManualResetEvent finished;
            public object ResultValue { get; private set; }
            public Exception Exception { get; private set; }
            /// <summary>
            /// Serializes the worker's Set with Dispose. A worker that finishes after the caller
            /// has timed out and disposed sees null and skips Set instead of touching a disposed
            /// event.
            /// </summary>
            private readonly object finishedAccess = new object();

            public ObservedCall(ServiceManager serviceManager, IMethodCallMessage methodCallMessage, MethodInfo methodInfo, TimeSpan maxCallDuration, Func<object> action)
            {
                this.serviceManager = serviceManager;
                this.methodCallMessage = methodCallMessage;
                this.methodInfo = methodInfo;
                this.maxCallDuration = maxCallDuration;
                finished = new ManualResetEvent(false);
                // Interrupt and abort are swallowed, which leaves both Exception and ResultValue
                // unset. ExecuteCall then reports those calls as a timeout.
                thread = new Thread(() =>
                {
                    try
                    {
                        ResultValue = action();
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (TargetInvocationException wrappedException)
                    {
                        // Unwraps the reflection wrapper so the caller sees the service's own
                        // exception.
                        Exception = wrappedException.InnerException ?? wrappedException;
                    }
                    catch (Exception exc)
                    {
                        Exception = exc;
                    }
                    finally
                    {
                        lock (finishedAccess)
                        {
                            finished?.Set();
                        }
                    }
                })
                         {
                             // A background thread, so a call that never returns does not keep the
                             // process alive at exit.
                             IsBackground = true
                         };
            }

            public void ExecuteCall()
            {
                thread.Start();
                if (!finished.WaitOne(maxCallDuration))
                {
                    // Logging is skipped when the declaring type has no name. Any failure while
                    // logging is ignored so that the timeout handling still runs. For a call
                    // Foo(1, null), the message reads "Timeout for method call Foo(1, null)".
                    if (methodInfo != null && !String.IsNullOrEmpty(methodInfo?.DeclaringType?.Name))
                    {
                        try
                        {
                            serviceManager
                                .GetFeature<ILogger>(true, false)
                                ?.Error(
                                    methodInfo?.DeclaringType?.Name ?? "<unknown>",
                                    "Timeout for method call " + methodInfo.Name + "(" + String.Join(", ", methodCallMessage.InArgs.Select(arg => arg == null ? "null" : arg.ToString())) + ")");
                        }
                        catch
                        {
                            // just for the error logging, otherwise ignored
                        }
                    }

                    // Interrupt only takes effect when the worker blocks, waits or sleeps. A
                    // thread that is busy computing keeps running after this.
                    thread.Interrupt();
                    // The grace wait is 1% of the limit, clamped to between 100 and 10000 ms. For
                    // example, 30 s gives 300 ms, 1 s gives 10 clamped up to 100 ms, and 30 min
                    // gives 18000 clamped down to 10000 ms.
                    finished.WaitOne(Math.Min(10000, Math.Max(100, (int)maxCallDuration.TotalMilliseconds / 100)));
                    // This is set even if the worker finished during the grace wait, so a late
                    // result is discarded.
                    Exception = new TimeoutException();
                }
            }

            public void Dispose()
            {
                lock (finishedAccess)
                {
                    // Runs while holding the same lock as the worker's Set. Once finished is null,
                    // later completions cannot signal a disposed handle.
                    finished.Dispose();
                    finished = null;
                }
            }
        }
    }
}
