/*
 * Wraps an object of type T in a .NET Remoting transparent proxy, so every call made through the
 * proxy reaches Invoke and is then forwarded to the real instance by reflection. Calls to methods
 * declared on the instance's interfaces that themselves extend IFeature are logged at debug level.
 * Each such log shows the JSON-serialised arguments, then the result or the exception message, and
 * the elapsed time. All other calls pass through without logging. The logger is either handed in
 * directly or fetched lazily from a ServiceManager on the first logged call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using Newtonsoft.Json;

namespace welvanix.core.framework.services.logging
{
  /// <summary>
  /// Construct only through the static ActivateClassLogging methods, which return the transparent
  /// proxy typed as T; the constructors are private.
  /// </summary>
  public class ClassLogging<T> : RealProxy
  {
    private readonly ServiceManager serviceManager;
    private T instance;
    private ILogger logging;
    private string sourceName;
    /// <summary>
    /// Filled once by init; Invoke compares MethodInfo objects against this set to decide whether a
    /// call is logged.
    /// </summary>
    private readonly HashSet<MethodInfo> interfaceMethods = new HashSet<MethodInfo>();

    private ClassLogging(ServiceManager serviceManager, T instance)
      : base(typeof (T))
    {
      this.serviceManager = serviceManager;
      this.init(instance);
    }

    private ClassLogging(ILogger logging, T instance)
      : base(typeof (T))
    {
      this.logging = logging;
      this.init(instance);
    }

    /// <summary>
    /// While the lookup yields null, the field stays null, so the lookup is tried again on the next
    /// logged call and logging is silently skipped until then.
    /// </summary>
    private ILogger Logging => this.logging ?? (this.logging = this.serviceManager?.GetFeature<ILogger>(true, false));

    private void init(T instance)
    {
      this.instance = instance;
      this.sourceName = typeof (T).Name;
      // Only interfaces that inherit IFeature qualify, not IFeature itself; all their methods,
      // including inherited interface members returned by GetMethods, go into the set.
      foreach (Type type in ((IEnumerable<Type>) this.instance.GetType().GetInterfaces()).Where<Type>((Func<Type, bool>)(t => ((IEnumerable<Type>) t.GetInterfaces()).Contains<Type>(typeof (IFeature)))))
      {
        foreach (MethodInfo method in type.GetMethods())
          this.interfaceMethods.Add(method);
      }
    }

    public static T ActivateClassLogging(ILogger logging, T instance) => (T) new ClassLogging<T>(logging, instance).GetTransparentProxy();

    public static T ActivateClassLogging(ServiceManager serviceManager, T instance) => (T) new ClassLogging<T>(serviceManager, instance).GetTransparentProxy();

    public override IMessage Invoke(IMessage msg)
    {
      IMethodCallMessage methodCallMessage = msg as IMethodCallMessage;
      MethodInfo methodInfo = methodCallMessage?.MethodBase as MethodInfo;
      if (methodInfo == null)
        throw new InvalidOperationException("Only method calls accepted");
      // Matching is by MethodInfo equality, so a call is logged only when the message's MethodBase
      // is one of the collected interface methods.
      bool isFeatureMethod = this.interfaceMethods.Contains(methodInfo);
      string callText = null;
      Stopwatch stopwatch = null;
      if (isFeatureMethod)
      {
        StringBuilder stringBuilder = new StringBuilder();
        for (int index = 0; index < methodCallMessage.InArgCount; ++index)
        {
          if (stringBuilder.Length > 0)
            stringBuilder.Append(", ");
          // Each argument is written as name = json, joined by ", "; for example a call Add(1,
          // "x") with parameters a and b gives Add(a = 1, b = "x").
          stringBuilder.Append(methodInfo.GetParameters()[index].Name + " = " + JsonConvert.SerializeObject(methodCallMessage.InArgs[index]));
        }
        callText = string.Format("{0}({1})", methodCallMessage.MethodName, stringBuilder);
        this.Logging?.Debug(this.sourceName, "CALL-BEGIN " + callText);
        stopwatch = new Stopwatch();
        stopwatch.Start();
      }
      try
      {
        // Invoked via reflection, so an exception from the target arrives wrapped in
        // TargetInvocationException; the inner exception is logged and returned instead.
        object result = methodInfo.Invoke(this.instance, methodCallMessage.InArgs);
        if (isFeatureMethod)
        {
          stopwatch.Stop();
          if (methodInfo.ReturnType != typeof (void))
            this.Logging?.Debug(this.sourceName, string.Format("CALL-END {0} -> {1} ({2})", callText, JsonConvert.SerializeObject(result), stopwatch.Elapsed));
          else
            this.Logging?.Debug(this.sourceName, string.Format("CALL-END {0} ({1})", callText, stopwatch.Elapsed));
        }
        // No out arguments are returned (null and count 0); the caller's logical call context is
        // carried back unchanged.
        return new ReturnMessage(result, null, 0, methodCallMessage.LogicalCallContext, methodCallMessage);
      }
      catch (Exception ex)
      {
        // Reflection wraps the target's exception, so the inner one is taken when present; the
        // proxy then rethrows it to the caller as if the target had thrown directly.
        Exception actual = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        if (isFeatureMethod)
        {
          stopwatch.Stop();
          this.Logging?.Debug(this.sourceName, string.Format("CALL-END {0} -> Exception: {1} ({2})", callText, actual.Message, stopwatch.Elapsed));
        }
        return new ReturnMessage(actual, methodCallMessage);
      }
    }
  }
}
