/*
 * Turns calls on a TRpcService interface into RPC requests: the object handed out by
 * GetTransparentProxy sends every call to Invoke. Invoke serializes the arguments, builds a
 * routing suffix from parameters marked with RpcRoutingParameterAttribute and passes both to
 * RpcService.ExecuteRequest. Failures wrapped in RpcFailedException are retried every half second
 * until a retry window runs out. Other failures are returned at once as the call's exception. The
 * window comes from the method's attribute, else from the smallest class-level attribute, else
 * from the constructor argument.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.communication;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.communication.rpc;

public sealed class RpcProxy<TRpcService> : RealProxy, IDisposable
{
    private readonly RpcService rpc;
    private readonly IObjectSerializer objectSerializer;
    private readonly string serviceName;
    private readonly int retrySeconds;

    public RpcProxy(RpcService rpc, IObjectSerializer objectSerializer, string serviceName, int retrySeconds) : base(
        typeof(TRpcService))
    {
        this.rpc = rpc;
        this.objectSerializer = objectSerializer;
        this.serviceName = serviceName;
        var attributes = typeof(TRpcService).GetCustomAttributes(typeof(RpcProxyRetrySecondsAttribute), true)
            .Cast<RpcProxyRetrySecondsAttribute>().ToArray();
        // Class-level attributes override the passed default, and the smallest wins: attributes of
        // 20 and 40 give 20 even when 30 was passed in.
        this.retrySeconds = attributes.Length == 0 ? retrySeconds : attributes.Min(attr => attr.RetrySeconds);
    }

    public void Dispose()
    {
    }

    public override IMessage Invoke(IMessage msg)
    {
        // Only method calls that carry a MethodInfo are forwarded; anything else is rejected.
        if (msg is not IMethodCallMessage call || call.MethodBase is not MethodInfo methodInfo)
        {
            throw new InvalidOperationException("Only method calls accepted");
        }

        // Equals, GetHashCode and ToString are the proxy's own: no calls of the remote service.
        if (methodInfo.DeclaringType == typeof(object))
            return new ReturnMessage(methodInfo.Name == nameof(Equals) ? ReferenceEquals(GetTransparentProxy(), call.Args[0]) : methodInfo.Invoke(this, call.Args), null, 0, call.LogicalCallContext, call);

        // A method-level attribute takes precedence over the class-level or default window, so a
        // RetrySeconds of 5 here replaces a default of 30 for this method alone.
        var retrySeconds = methodInfo.GetCustomAttributes(typeof(RpcProxyRetrySecondsAttribute), true)
            .Cast<RpcProxyRetrySecondsAttribute>().FirstOrDefault()?.RetrySeconds ?? this.retrySeconds;

        // The window is measured from the first attempt, so the time spent in slow attempts also
        // counts against it.
        var clock = Stopwatch.StartNew();

        IMessage result;
        while (true)
        {
            try
            {
                var parameters = createParameters(methodInfo, call, out var parameterRouting);

                result = new ReturnMessage(
                    rpc.ExecuteRequest(serviceName + parameterRouting, methodInfo.Name, parameters,
                        methodInfo.ReturnType), null, 0, call.LogicalCallContext, call);
            }
            catch (RpcFailedException ex)
            {
                // With a 30-second window, attempts repeat about every 500 ms plus the call time
                // until 30 s have passed; the inner exception of the last failure then becomes the
                // call's result.
                if (clock.Elapsed.TotalSeconds >= retrySeconds)
                {
                    result = new ReturnMessage(ex.InnerException, call);
                    break;
                }

                Thread.Sleep(500);
                continue;
            }
            catch (AggregateException aex)
            {
                // The caller sees the AggregateException's inner exception, and this failure is
                // not retried.
                result = new ReturnMessage(aex.InnerException, call);
            }
            catch (Exception ex)
            {
                result = new ReturnMessage(ex, call);
            }

            break;
        }

        return result;
    }

    private RpcParameterData[] createParameters(MethodInfo methodInfo, IMethodCallMessage call,
        out string parameterRouting)
    {
        var parameters = new System.Collections.Generic.List<RpcParameterData>();
        var methodParameters = methodInfo.GetParameters();

        var routingAttributes = new System.Collections.Generic.List<RpcRoutingParameterAttribute>();
        var routingValues = new System.Collections.Generic.List<string>();

        for (var i = 0; i < methodParameters.Length; i++)
        {
            // A proxy injected before the RPC service has loaded takes the serializer from it at call time.
            var serializedValue = (objectSerializer ?? rpc.ObjectSerializer).Serialize(call.InArgs[i], true);

            var routingAttribute = methodParameters[i].GetCustomAttribute<RpcRoutingParameterAttribute>();
            if (routingAttribute != null)
            {
                var position = 0;
                // Keeps routing values sorted by Order; the scan passes existing entries with the
                // same Order, so equal orders stay in parameter order. With Order 2 on the first
                // parameter and 1 on the second, the second value comes first.
                while (position < routingAttributes.Count && routingAttributes[position].Order <= routingAttribute.Order)
                {
                    position++;
                }

                routingAttributes.Insert(position, routingAttribute);
                routingValues.Insert(position, serializedValue);
            }

            parameters.Add(new RpcParameterData(methodParameters[i].Name, serializedValue));
        }

        // Serialized routing values b and a turn service svc into svc.b.a, and that suffixed name
        // is also what the receiver looks up in its registered features; with no routing
        // parameters the name is unchanged.
        parameterRouting = routingAttributes.Count == 0 ? string.Empty : "." + string.Join(".", routingValues);

        return parameters.ToArray();
    }
}
