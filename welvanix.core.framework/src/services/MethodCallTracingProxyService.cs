/*
 * Wraps a Service in a transparent proxy that writes ENTER, LEAVE and EXCEPTION trace lines for
 * its method calls, indented by call depth and timed with a Stopwatch. OnEnter uses isLogEnabled
 * to decide whether a call is traced. For a traced call it writes the ENTER line, raises the
 * current thread's depth and returns a running Stopwatch; otherwise it returns null. OnExit and
 * OnException do nothing for a null Stopwatch; otherwise they stop it, lower the depth and write
 * their line. Two static tables are shared by all proxies: the threads currently writing a trace
 * line, and the call depth per thread. While a thread is writing, no call whose thread chain
 * includes it is traced, so calls reached from inside the logging code are not traced in turn.
 */
using static welvanix.core.framework.Diagnostic;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;
using System.Collections.Concurrent;
using System.Threading;

namespace welvanix.core.framework.services
{
	public sealed class MethodCallTracingProxyService : BaseProxyService<Stopwatch>
	{
		/// <summary>
		/// Threads in the middle of building or writing a trace line; every access locks the set
		/// itself, since HashSet is not thread-safe.
		/// </summary>
		private static readonly HashSet<int> TracingThreadIds = new HashSet<int>();
		/// <summary>
		/// Open traced calls per managed thread id, raised in OnEnter and lowered in OnExit or
		/// OnException; summed over a thread chain to get the indent.
		/// </summary>
		private static readonly ConcurrentDictionary<int, int> ThreadIndents = new ConcurrentDictionary<int, int>();

		private ILogger logger;
		private IObjectSerializer objectSerializer;
		private IThreadChain threadChain;

		private MethodCallTracingProxyService(ServiceManager serviceManager, Service instance) : base(serviceManager, instance)
		{
		}

		public static Service CreateProxy(ServiceManager serviceManager, Service instance)
		{
			// The caller gets the transparent proxy cast to Service rather than this object, so
			// calls made on it pass through the hooks below.
			return (Service)new MethodCallTracingProxyService(serviceManager, instance).GetTransparentProxy();
		}

		protected override Stopwatch OnEnter(IMethodCallMessage methodCallMessage, MethodInfo methodInfo)
		{
			// Logger and thread chain are looked up once and kept, while the serializer is looked
			// up again on every call.
			logger = logger ?? ServiceManager?.GetFeature<ILogger>();
			objectSerializer = ServiceManager?.GetFeature<IObjectSerializer>();
			threadChain = threadChain ?? ServiceManager?.GetFeature<IThreadChain>();

			if (methodInfo.DeclaringType != null)
			{
				if (isLogEnabled(methodInfo, out var threadIds))
				{
					var currentThreadId = Thread.CurrentThread.ManagedThreadId;
					// The indent is read before this call's depth is raised, so a call with no
					// traced call open on its chain gets indent 0.
					var indentAmount = Math.Max(0, getCurrentThreadIndent(currentThreadId, threadIds));

					// While this thread is listed, isLogEnabled refuses every call whose chain
					// contains it, so the logging below cannot produce trace lines of its own.
					lock (TracingThreadIds)
					{
						TracingThreadIds.Add(currentThreadId);
					}

					// Any failure while formatting or writing the line is swallowed so tracing
					// never breaks the traced call; the finally still unlists the thread.
					try
					{
						var parameterIndex = 0;
						// Four spaces per level, capped at 200 (50 levels); the format {0,N} pads
						// the empty string to N spaces, so depth 3 gives 12 spaces.
						var maxIndentAmount = Math.Min(200, 4 * indentAmount);
						// parameterIndex advances once per parameter as string.Join enumerates the
						// names, pairing each name with InArgs in parameter order.
						var message = DiagnosticConfiguration.MethodTracingConfiguration.TraceParameters ?
							$"ENTER {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => $"{pi.Name} = {toString(methodCallMessage.InArgs[parameterIndex++])}"))})" :
							$"ENTER {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => pi.Name ?? ""))})";

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseDiagnosticLog)
						{
							ServiceManager?.LogDiagnostic(ServiceInstance.GetType().Name, message);
						}

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseStandardLog)
						{
							logger.Trace(ServiceInstance.GetType().Name, message);
						}
					}
					catch
					{
						// do nothing
					}
					finally
					{
						lock (TracingThreadIds)
						{
							TracingThreadIds.Remove(currentThreadId);
						}
					}

					// The depth is raised even if writing the ENTER line failed, keeping it in
					// step with the decrement in OnExit or OnException.
					ThreadIndents.AddOrUpdate(currentThreadId, (tid) => 1, (tid, indent) => indent + 1);
					// The Stopwatch starts after the ENTER line is written, so the time spent
					// logging is not counted in the elapsed time.
					return Stopwatch.StartNew();
				}
			}

			// Null marks an untraced call; OnExit and OnException return at once on it, so the
			// depth counter is left untouched.
			return null;
		}

		protected override void OnExit(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, Stopwatch callContext, object result)
		{
			// Null means OnEnter did not trace this call and never raised the depth, so it must
			// not be lowered here.
			if (callContext == null)
			{
				return;
			}

			callContext.Stop();

			if (methodInfo.DeclaringType != null)
			{
				if (isLogEnabled(methodInfo, out var threadIds))
				{
					var currentThreadId = Thread.CurrentThread.ManagedThreadId;

					lock (TracingThreadIds)
					{
						TracingThreadIds.Add(currentThreadId);
					}

					// Minus one because the matching OnEnter already raised the depth: a top-level
					// call has depth 1 here and gets indent 0, lining up with its ENTER line.
					var indentAmount = Math.Max(0, getCurrentThreadIndent(currentThreadId, threadIds) - 1);
					// A missing entry is created as 0 rather than -1.
					ThreadIndents.AddOrUpdate(currentThreadId, (tid) => 0, (tid, indent) => indent - 1);

					try
					{
						var parameterIndex = 0;
						var maxIndentAmount = Math.Min(200, 4 * indentAmount);
						// TraceParameters and TraceResult choose among four formats; the result is
						// shown only for non-void methods, and every LEAVE line ends with the
						// elapsed milliseconds.
						var message = DiagnosticConfiguration.MethodTracingConfiguration.TraceParameters ?
							DiagnosticConfiguration.MethodTracingConfiguration.TraceResult ?
								$"LEAVE {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => $"{pi.Name} = {toString(methodCallMessage.InArgs[parameterIndex++])}"))}){(methodInfo.ReturnType != typeof(void) ? " -> " + toString(result) : string.Empty)} ({callContext.Elapsed.TotalMilliseconds} ms)" :
								$"LEAVE {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => $"{pi.Name} = {toString(methodCallMessage.InArgs[parameterIndex++])}"))}) ({callContext.Elapsed.TotalMilliseconds} ms)" :
							DiagnosticConfiguration.MethodTracingConfiguration.TraceResult ?
								$"LEAVE {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => pi.Name ?? ""))}){(methodInfo.ReturnType != typeof(void) ? " -> " + toString(result) : string.Empty)} ({callContext.Elapsed.TotalMilliseconds} ms)" :
								$"LEAVE {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => pi.Name ?? ""))}) ({callContext.Elapsed.TotalMilliseconds} ms)";

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseDiagnosticLog)
						{
							ServiceManager?.LogDiagnostic(ServiceInstance.GetType().Name, message);
						}

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseStandardLog)
						{
							logger.Trace(ServiceInstance.GetType().Name, message);
						}
					}
					catch
					{
						// do nothing
					}
					finally
					{
						lock (TracingThreadIds)
						{
							TracingThreadIds.Remove(currentThreadId);
						}
					}
				}
			}
		}

		protected override void OnException(IMethodCallMessage methodCallMessage, MethodInfo methodInfo, Stopwatch callContext, Exception exception)
		{
			if (callContext == null)
			{
				return;
			}

			callContext.Stop();

			if (methodInfo.DeclaringType != null)
			{
				if (isLogEnabled(methodInfo, out var threadIds))
				{
					var currentThreadId = Thread.CurrentThread.ManagedThreadId;

					lock (TracingThreadIds)
					{
						TracingThreadIds.Add(currentThreadId);
					}

					// Same depth handling as OnExit; the exception itself is not written into the
					// line.
					var indentAmount = Math.Max(0, getCurrentThreadIndent(currentThreadId, threadIds) - 1);
					ThreadIndents.AddOrUpdate(currentThreadId, (tid) => 0, (tid, indent) => indent - 1);

					try
					{
						var parameterIndex = 0;
						var maxIndentAmount = Math.Min(200, 4 * indentAmount);
						var message = DiagnosticConfiguration.MethodTracingConfiguration.TraceParameters ?
							$"EXCEPTION {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => $"{pi.Name} = {toString(methodCallMessage.InArgs[parameterIndex++])}"))}) ({callContext.Elapsed.TotalMilliseconds} ms)" :
							$"EXCEPTION {string.Format("{0," + maxIndentAmount + "}", string.Empty)}{ServiceInstance.GetType().Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(pi => pi.Name ?? ""))}) ({callContext.Elapsed.TotalMilliseconds} ms)";

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseDiagnosticLog)
						{
							ServiceManager?.LogDiagnostic(ServiceInstance.GetType().Name, message);
						}

						if (DiagnosticConfiguration.MethodTracingConfiguration.UseStandardLog)
						{
							logger.Trace(ServiceInstance.GetType().Name, message);
						}
					}
					catch
					{
						// do nothing
					}
					finally
					{
						lock (TracingThreadIds)
						{
							TracingThreadIds.Remove(currentThreadId);
						}
					}
				}
			}
		}

		private int getCurrentThreadIndent(int threadId, int[] threadIds)
		{
			// Sums the depths of every thread in the chain plus the current thread, counting each
			// id once; chain [5, 7] on thread 7 with depths 2 and 1 gives 3.
			return threadIds.Union(new[] { threadId }).Distinct().Select(tid => ThreadIndents.TryGetValue(tid, out var indent) ? indent : 0).Sum();
		}

		/// <summary>
		/// Renders a value for a trace line: null as &lt;null&gt;, strings in quotes, value types,
		/// arrays, System.Collections types and types named with a Data suffix serialized, anything
		/// else as its full type name.
		/// </summary>
		private string toString(object obj)
		{
			string result;

			if (obj == null)
			{
				result = "<null>";
			}
			else if (obj is string str)
			{
				result = $"\"{str}\"";
			}
			else if (obj is ValueType valueType)
			{
				// Without a serializer the result is null, which appears as nothing in the
				// interpolated line.
				result = objectSerializer?.Serialize(valueType, false);
			}
			else if (obj.GetType().Name.EndsWith("Data", StringComparison.Ordinal) || obj.GetType().IsArray || (obj.GetType().Namespace?.StartsWith("System.Collections", StringComparison.Ordinal) ?? false))
			{
				result = objectSerializer?.Serialize(obj, false);
			}
			else
			{
				result = obj.GetType().FullName;
			}

			// Longer results are cut to MaxValueLength and marked; with a limit of 10, the quoted
			// string "abcdefghij" (12 characters) becomes its first 10 characters followed by
			// [...].
			if ((result ?? string.Empty).Length > DiagnosticConfiguration.MethodTracingConfiguration.MaxValueLength)
			{
				return (result ?? string.Empty).Substring(0, DiagnosticConfiguration.MethodTracingConfiguration.MaxValueLength) + "[...]";
			}

			return result;
		}

		private bool isLogEnabled(MethodInfo methodInfo, out int[] threadIds)
		{
			// A null chain (no IThreadChain feature) disables tracing through the threadIds !=
			// null check below.
			threadIds = threadChain?.GetThreadIdChain();

			// All checks run under the lock so the intersection reads TracingThreadIds while no
			// other thread changes it.
			lock (TracingThreadIds)
			{
				// Methods that are neither public nor private, such as protected or internal ones,
				// fall under TraceProtected; the name pattern is compiled anew on every check.
				return logger != null &&
					   !methodInfo.GetCustomAttributes(typeof(SuppressTracingAttribute), true).Any() &&
					   methodInfo.DeclaringType != typeof(object) &&
					   methodInfo.DeclaringType != typeof(Service) &&
					   methodInfo.DeclaringType != typeof(IService) &&
					   methodInfo.DeclaringType != typeof(IServicePreRequisites) &&
					   methodInfo.DeclaringType != typeof(IServicePostRequisites) &&
					   ((methodInfo.IsPublic && DiagnosticConfiguration.MethodTracingConfiguration.TracePublic) ||
					   (methodInfo.IsPrivate && DiagnosticConfiguration.MethodTracingConfiguration.TracePrivate) ||
					   (!methodInfo.IsPublic && !methodInfo.IsPrivate && DiagnosticConfiguration.MethodTracingConfiguration.TraceProtected)) &&
					   new Regex(DiagnosticConfiguration.MethodTracingConfiguration.MethodNamePattern).IsMatch(methodInfo.Name) &&
					   threadIds != null &&
					   !threadIds.Intersect(TracingThreadIds).Any();
			}
		}
	}
}
