/*
 * Base for .NET Remoting proxies that stand in front of a Service and intercept every call made
 * through the transparent proxy. Invoke runs OnEnter, then OnInvoke, then OnExit, or OnException
 * when the call fails. The value that OnEnter returns is passed as TCallContext to each later hook
 * of the same call. By default the hooks do nothing and OnInvoke calls the real instance by
 * reflection, so subclasses override only the steps they need.
 */
namespace welvanix.core.framework.services
{
    using System;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;

    public abstract class BaseProxyService<TCallContext> : RealProxy
    {
        protected Service ServiceInstance { get; }
        protected ServiceManager ServiceManager { get; }

        /// <summary>
        /// The proxy takes the runtime type of instance, so its transparent proxy can be cast to
        /// that concrete service type. The instance must not be null.
        /// </summary>
        protected BaseProxyService(ServiceManager serviceManager, Service instance) : base(instance.GetType())
        {
            ServiceManager = serviceManager;
            this.ServiceInstance = instance;
        }

        public override IMessage Invoke(IMessage msg)
        {
            // Property accessors arrive here as ordinary method calls. Anything that is not a
            // MethodInfo-based call is rejected.
            if (!(msg is IMethodCallMessage methodCallMessage) || !(methodCallMessage.MethodBase is MethodInfo methodInfo))
            {
                throw new InvalidOperationException("Only method calls accepted");
            }

            var callContext = OnEnter(methodCallMessage, methodInfo);
            try
            {
                var invokeMessage = new MethodCallMessageWrapper(methodCallMessage);
                var result = OnInvoke(invokeMessage, methodInfo, callContext, ServiceInstance);
                OnExit(methodCallMessage, methodInfo, callContext, result);

                // The return message takes its argument values from the wrapper, so ref and out
                // values set during the call go back to the caller.
                return new ReturnMessage(result, invokeMessage.Args, invokeMessage.ArgCount, methodCallMessage.LogicalCallContext, methodCallMessage);
            }
            catch (AggregateException ae)
            {
                OnException(methodCallMessage, methodInfo, callContext, ae.InnerException);
                // An AggregateException is unwrapped: OnException and the caller both see only its
                // first inner exception, because the transparent proxy throws the exception held
                // in this return message.
                return new ReturnMessage(ae.InnerException, methodCallMessage);
            }
            catch (Exception exc)
            {
                OnException(methodCallMessage, methodInfo, callContext, exc);
                // Any other exception is rethrown unchanged after OnException has run.
                throw;
            }
        }

        protected virtual TCallContext OnEnter(IMethodCallMessage methodCallMessage, MethodInfo methodInfo)
        {
            return default;
        }

        protected virtual object OnInvoke(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, TCallContext callContext, Service service)
        {
            try
            {
                return methodInfo.Invoke(service, methodCallMessage.Args);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Rethrows the service's own exception with its original stack trace instead of
                // the reflection wrapper. The throw below is never reached, but it lets the method
                // end without a return value.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        }

        protected virtual void OnExit(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, TCallContext callContext, object result)
        {
        }

        protected virtual void OnException(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, TCallContext callContext, Exception exception)
        {
        }
    }
}
