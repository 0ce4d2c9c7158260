/*
 * Runs both sides of request/response RPC over the message bus. As caller, ExecuteRequest
 * publishes an RpcRequestData on the rpc.request exchange, keyed by service name. It then parks
 * the thread on a wait handle kept in pendingRpcs until one of three things wakes it: the matching
 * response on this process's own rpc.response key, the publish error callback, or a keep-alive
 * timeout. As callee, each registered feature is subscribed on rpc.request under its name, and
 * onRequestReceived picks a method, runs it on the thread pool and answers at once with an id-only
 * response. A one-second background thread sends keep-alives for executing requests, expires
 * silent pending calls and logs statistics.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.communication;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services.threads;
using Newtonsoft.Json;

namespace welvanix.core.framework.services.communication.rpc;

public sealed class RpcService : Service, IRpc, IFeature
{
    [InjectedService(RunLevel.Load)]
    private IThreadPool threadPool;
    [InjectedService(RunLevel.Load)]
    private IThreadCreator threadCreator;
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;
    [InjectedService(RunLevel.Load)]
    private IMessageBus messageBus;
    [InjectedService(RunLevel.Load)]
    private IEnvironment environment;
    [InjectedService(RunLevel.Load)]
    private IObjectSerializer objectSerializer;
    [InjectedService(RunLevel.Load)]
    private ICurrentTime currentTime;
    [InjectedService(RunLevel.Load)]
    private ICurrentMessage currentMessage;
    /// <summary>
    /// Calls this process is waiting on, by request id; an entry goes on response, on keep-alive
    /// timeout or when ExecuteRequest returns or throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRpcRequest> pendingRpcs = new();
    /// <summary>
    /// Requests this process is executing, by request id; an entry lives from dispatch to the
    /// thread pool until the method returns, and serves only to send keep-alives.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProcessingRpcRequest> processingRpcs = new();
    /// <summary>
    /// Registered features by name; the same name is the routing key of their rpc.request
    /// subscription and is matched against RpcRequestData.ServiceName.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegisteredRpcService> rpcServices = new();
    private readonly ManualResetEvent stopKeepAliveThread = new(false);
    /// <summary>
    /// Per-service call and byte counters, filled only for requests whose parameters all
    /// deserialized.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceStatistics> services = new();
    private readonly ConcurrentDictionary<string, int> requestConsumerIds = new(); //service name -> message consumer id

    internal IObjectSerializer ObjectSerializer => objectSerializer;

    private int responseConsumerId;
    private int retrySeconds;
    private int keepAliveSeconds;
    private Thread keepAliveThread;
    private string responseExchangeKey;
    private string responseExchangeName;

    /// <summary>
    /// Defaults that Load may override from the rpc.keepAliveSeconds and rpc.retrySeconds
    /// configuration values.
    /// </summary>
    public RpcService(int keepAliveSeconds = 10)
    {
        this.keepAliveSeconds = keepAliveSeconds;
        this.retrySeconds = 30;
    }

    public void RegisterFeatureInstance(string featureName, Func<object> featureCreator, bool isLocalSingleton,
        bool isGlobalSingleton)
    {
        // Registering a name again replaces its entry. Before Initialize the subscription is
        // deferred, because Initialize attaches every entry present at that point.
        rpcServices[featureName] = new RegisteredRpcService(featureName, featureCreator, isLocalSingleton, isGlobalSingleton);

        if (ServiceManager.CurrentRunLevel >= RunLevel.Initialize)
        {
            attachFeature(featureName, isGlobalSingleton);
        }
    }

    public void UnregisterFeatureInstance(string featureName)
    {
        // Unsubscribing before removal stops requests for this name from being delivered once it
        // is gone from rpcServices; before Initialize there is no subscription to drop.
        if (ServiceManager.CurrentRunLevel >= RunLevel.Initialize)
        {
            detachFeature(featureName);
        }

        rpcServices.TryRemove(featureName, out _);
    }

    public TRpcService GetFeatureReference<TRpcService>(string featureName)
    {
        // Every call creates a new proxy, and retrySeconds is read now, so a proxy made before
        // Load keeps the default of 30. A null objectSerializer makes the proxy read
        // ObjectSerializer at call time.
        return (TRpcService)new RpcProxy<TRpcService>(this, objectSerializer, featureName, retrySeconds)
            .GetTransparentProxy();
    }

    [DebuggerStepThrough]
    internal object ExecuteRequest(string serviceName, string methodName, RpcParameterData[] parameters, Type resultType)
    {
        try
        {
            var requestData = new RpcRequestData(Guid.NewGuid().ToString(), responseExchangeName, responseExchangeKey, serviceName,
                methodName, parameters);
            var handle = new AutoResetEvent(false);
            // Before the first keep-alive the deadline is one minute after start. Each keep-alive
            // then extends it by one and a half keep-alive periods, floored: 10 s gives 15 s, and
            // 7 s gives 10 s.
            var pendingRpcRequest = new PendingRpcRequest(requestData.RequestId, currentTime.GetCurrentUtcTime(), handle, Convert.ToInt32(Math.Floor(keepAliveSeconds * 1.5)));
            // The entry is registered before publishing, so a fast response or keep-alive already
            // finds it.
            pendingRpcs[pendingRpcRequest.RequestId] = pendingRpcRequest;

            try
            {
                using (handle)
                {
                    // The callback gets the request and an error code and completes the call with
                    // a failure. Code 5 becomes an RpcFailedException, which RpcProxy retries; any
                    // other code becomes a plain RemotingException, which it does not retry.
                    messageBus.Publish("rpc.request", requestData, serviceName,
                        (r, errorCode) =>
                        {
                            pendingRpcRequest.Response = errorCode == 5
                                ? new RpcResponseData(r.RequestId,
                                    new RpcFailedException(errorCode,
                                        new System.Runtime.Remoting.RemotingException("Request (serviceName=" + serviceName +
                                             ", methodName=" + methodName + ") not received by any remote service.")))
                                : new RpcResponseData(r.RequestId,
                                    new System.Runtime.Remoting.RemotingException($"Request (serviceName={serviceName}, methodName={methodName}) not received by any remote service, error = {errorCode}."));
                            handle.Set();
                        });

                    // Waits without a timeout; the wait ends when onResponseReceived, the publish
                    // callback or CheckKeepAlive sets Response and signals the handle.
                    handle.WaitOne();

                    if (pendingRpcRequest.Response.Exception != null)
                    {
                        if (applicationConfiguration.GetValue("rpc.log.responseExceptions", false))
                        {
                            LogError($"{pendingRpcRequest} failed with {pendingRpcRequest.Response.Exception.GetType().FullName} {JsonConvert.SerializeObject(pendingRpcRequest.Response.Exception, Newtonsoft.Json.Formatting.Indented)}");
                        }

                        // Rethrows the remote exception object itself; RpcProxy either returns it
                        // as the call's exception or retries when it is an RpcFailedException.
                        throw pendingRpcRequest.Response.Exception;
                    }

                    // Response.Result is converted to the declared return type by serializing it
                    // with that type and deserializing it back; void methods yield null.
                    return resultType == typeof(void) ? null : objectSerializer.Deserialize(
                        objectSerializer.Serialize(pendingRpcRequest.Response.Result, resultType, true), resultType, true);
                }
            }
            finally
            {
                // Removal here covers every exit path, exceptions included, so no entry outlives
                // its call.
                pendingRpcs.TryRemove(pendingRpcRequest.RequestId, out _);
            }
        }
        catch (Exception ex)
        {
            if (applicationConfiguration.GetValue("rpc.log.responseExceptions", false))
            {
                LogDebug($"RPC-Call failed: ServiceName = {serviceName}; MethodName = {methodName}; Exception = {ex}");
            }

            throw;
        }
    }

    protected override void Load()
    {
        base.Load();

        responseExchangeName = "rpc.response";
        // Host name, process id and a fresh GUID give this instance a response key of its own, so
        // responses published under it reach only this process.
        responseExchangeKey = $"{environment.HostName}_{environment.ProcessId}_{Guid.NewGuid().ToString().Replace("-", string.Empty)}";
        responseConsumerId =
            messageBus.Subscribe(responseExchangeName, (RpcResponseData response) => onResponseReceived(response), false, false, new[] { responseExchangeKey });
        retrySeconds = applicationConfiguration.GetValue("rpc.retrySeconds", retrySeconds);
        keepAliveSeconds = applicationConfiguration.GetValue("rpc.keepAliveSeconds", keepAliveSeconds);
        keepAliveThread = threadCreator.StartThread(processKeepAlives, true, ThreadPriority.Highest, false,
            "RPC KeepAlive for " + ServiceManager.Name);
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Attaches features registered before this run level; features registered later are
        // attached directly in RegisterFeatureInstance.
        foreach (var service in rpcServices.Values)
        {
            attachFeature(service.ServiceName, service.IsGlobalSingleton);
        }
    }

    protected override void Exit()
    {
        // The keep-alive thread is signalled and given up to one second to finish before the
        // subscriptions are dropped.
        stopKeepAliveThread.Set();
        keepAliveThread?.Join(1000);

        messageBus.Unsubscribe(responseConsumerId, responseExchangeName, new[] { responseExchangeKey });
        // Drops every request subscription, using the service name as routing key just as
        // attachFeature did.
        foreach (var kvp in requestConsumerIds)
        {
            messageBus.Unsubscribe(kvp.Value, "rpc.request", new[] { kvp.Key });
        }

        if (applicationConfiguration.GetValue("rpc.log.statistics", false) && services.Count > 0)
        {
            LogDebug($@"RPC service statistics {services.Values.Select(serviceStat => serviceStat.TotalCalls).Sum()} calls, {services.Values
                .Select(serviceStat => serviceStat.TotalBytes).Sum()} bytes{Environment.NewLine}{string.Join(Environment.NewLine, services.Select(kvp => $"{kvp.Key} {kvp.Value}"))}");
        }

        base.Exit();
    }

    private void attachFeature(string serviceName, bool isGlobalSingleton)
    {
        // The consumer id is kept per service name so detachFeature and Exit can unsubscribe with
        // it.
        requestConsumerIds[serviceName] = messageBus.Subscribe("rpc.request",
            (RpcRequestData request) => onRequestReceived(request), isGlobalSingleton, false, new[] { serviceName });
    }

    private void detachFeature(string serviceName)
    {
        if (requestConsumerIds.TryRemove(serviceName, out var consumerId))
        {
            messageBus.Unsubscribe(consumerId, "rpc.request", new[] { serviceName });
        }
    }

    private void processKeepAlives()
    {
        var logStatisticsSeconds = 20;
        // Ticks once a second until Exit sets stopKeepAliveThread.
        while (!stopKeepAliveThread.WaitOne(1000, true))
        {
            try
            {
                //process statistics on services
                if (applicationConfiguration.GetValue("rpc.log.statistics", false))
                {
                    // Statistics are logged every 20 ticks, about 20 seconds, and the countdown
                    // only advances while rpc.log.statistics is on.
                    if (--logStatisticsSeconds == 0 && services.Count > 0)
                    {
                        LogDebug($@"RPC service statistics: {services.Values.Select(serviceStat => serviceStat.TotalCalls).Sum()} calls, {services.Values
                            .Select(serviceStat => serviceStat.TotalBytes).Sum()} bytes{Environment.NewLine}{string.Join(Environment.NewLine, services.Select(kvp => $"{kvp.Key} {kvp.Value}"))}");
                        logStatisticsSeconds = 20;
                    }
                }

                //send keep alive
                foreach (var processingRpcRequest in processingRpcs.Values.ToArray())
                {
                    // Each executing request publishes a keep-alive at most once per
                    // keepAliveSeconds. The values are copied with ToArray first, because worker
                    // threads add and remove entries meanwhile.
                    processingRpcRequest.SendKeepAlive(currentTime.GetCurrentUtcTime());
                }

                //check keep alive of pending requests
                foreach (var pendingRpcRequest in pendingRpcs.Values.ToArray())
                {
                    // A call whose deadline has passed has already been given a TimeoutException
                    // response and had its waiter released inside CheckKeepAlive; only the entry
                    // is dropped here.
                    if (!pendingRpcRequest.CheckKeepAlive(currentTime.GetCurrentUtcTime()))
                    {
                        pendingRpcs.TryRemove(pendingRpcRequest.RequestId, out _);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                stopKeepAliveThread.Set();
            }
            catch (Exception ex)
            {
                LogError($"Error while keep alive processing: {ex}");
            }
        }
    }


    private void onResponseReceived(RpcResponseData response)
    {
        // Keep-alives only push the deadline forward and never complete the call.
        if (response.ResponseType == RpcResponseData.ResponseTypeKeepAlive)
        {
            if (pendingRpcs.TryGetValue(response.RequestId, out var pendingRpcRequest))
            {
                pendingRpcRequest.OnKeepAliveReceived(currentTime.GetCurrentUtcTime());
            }
        }
        else
        {
            // TryRemove makes the first final response win; later duplicates and responses for
            // calls that already timed out are ignored.
            if (pendingRpcs.TryRemove(response.RequestId, out var pendingRpcRequest))
            {
                pendingRpcRequest.Response = response;
                pendingRpcRequest.WaitHandle.Set();
            }
        }
    }

    private void onRequestReceived(RpcRequestData request)
    {
        // An unknown name and an entry whose creator returns null both lead to a RemotingException
        // response.
        var service = rpcServices.TryGetValue(request.ServiceName, out var registeredService)
            ? registeredService?.GetInstance()
            : null;

        RpcResponseData response = null;
        if (service == null)
        {
            LogWarning($"Service {request.ServiceName} not registered");
            response = new RpcResponseData(request.RequestId,
                new System.Runtime.Remoting.RemotingException(
                    $"Service {request.ServiceName} not registered"));
        }
        else
        {
            // Candidates are public methods matched by name and parameter count only. Overloads
            // with the same count are told apart by trying to deserialize the arguments into each
            // one's parameter types.
            var methodInfos = service.GetType().GetMethods().Where(mi =>
                mi.Name.Equals(request.MethodName) && mi.GetParameters().Length == request.Parameters.Length).ToArray();
            if (methodInfos.Length > 0)
            {
                var parameters = new System.Collections.Generic.List<object>();

                foreach (var methodInfo in methodInfos)
                {
                    parameters.Clear();

                    var methodParameters = methodInfo.GetParameters();
                    for (var i = 0; i < methodParameters.Length; i++)
                    {
                        try
                        {
                            // A failed parameter stops this candidate and leaves parameters
                            // shorter than the request, so the next candidate is tried.
                            parameters.Add(objectSerializer.Deserialize(request.Parameters[i].ParameterValue,
                                methodParameters[i].ParameterType, true));
                        }
                        catch (Exception ex)
                        {
                            LogError(
                                $"Error while deserializing parameter {request.Parameters[i].ParameterName} for RPC-Call {request.ServiceName}.{request.MethodName}: {ex}");
                            break;
                        }
                    }

                    if (parameters.Count == request.Parameters.Length)
                    {
                        // The byte count is the length of the bus message currently being handled,
                        // or 0 when there is none.
                        services.GetOrAdd(request.ServiceName, static _ => new ServiceStatistics())
                            .AddMessage(request.MethodName, currentMessage.GetCurrentMessage()?.Length ?? 0);

                        // Registered before queuing, so keep-alives start even if the worker is
                        // slow to begin.
                        processingRpcs[request.RequestId] =
                            new ProcessingRpcRequest(messageBus, request, currentTime.GetCurrentUtcTime(), keepAliveSeconds);
                        threadPool.QueueUserWorkItem<object>(data =>
                        {
                            var rpcRequest = (RpcRequestData)data;

                            RpcResponseData resp;
                            object result;
                            try
                            {
                                // Runs on the pool thread; a TargetInvocationException is
                                // unwrapped so the caller receives the method's own exception.
                                result = methodInfo.Invoke(service, parameters.ToArray());
                                resp = new RpcResponseData(rpcRequest.RequestId, result);
                            }
                            catch (System.Reflection.TargetInvocationException ex)
                            {
                                resp = new RpcResponseData(rpcRequest.RequestId, ex.InnerException);
                            }
                            catch (Exception ex)
                            {
                                LogDebug(
                                    $"RPC-Call ({objectSerializer.Serialize(rpcRequest, true)}) leads to an exception: {ex}");
                                resp = new RpcResponseData(rpcRequest.RequestId, ex);
                            }

                            // Removed before the result is published, so no further keep-alives
                            // follow it.
                            processingRpcs.TryRemove(rpcRequest.RequestId, out _);

                            try
                            {
                                messageBus.Publish(rpcRequest.ResponseExchangeName, resp, rpcRequest.ResponseExchangeKey);
                            }
                            catch (Exception ex)
                            {
                                // when the response could not be send, it is useless to retry it, cause the receiver got the same problem 
                                LogError(
                                    $"Failed to send response (response coordinates = {rpcRequest.ResponseExchangeName}/{rpcRequest.ResponseExchangeKey}, id = {resp.RequestId}, type = {resp.ResponseType}, exception = {resp.Exception}) with error: {ex}");
                            }
                        }, request, ThreadPoolService.Priority.Normal);
                        // The same id-only response that SendKeepAlive publishes goes out at once,
                        // while the real result follows later from the pool thread.
                        response = new RpcResponseData(request.RequestId);
                        break;
                    }

                    // Logged for each candidate whose parameters failed to deserialize.
                    LogError(
                        "No matching method found for request " + request.ServiceName + "." + request.MethodName);
                }
            }

            // When no candidate matched, the caller gets a MissingMethodException.
            response ??= new RpcResponseData(request.RequestId,
                new MissingMethodException($"Method {request.ServiceName}.{request.MethodName} is missing"));
        }

        try
        {
            messageBus.Publish(request.ResponseExchangeName, response, request.ResponseExchangeKey);
        }
        catch (Exception ex)
        {
            // when the response could not be send, it is useless to retry it, cause the receiver got the same problem 
            LogError(
                $"Failed to send response (response coordinates = {request.ResponseExchangeName}/{request.ResponseExchangeKey}, id = {response.RequestId}, type = {response.ResponseType}, exception = {response.Exception}) with error: {ex}");
        }
    }

    /// <summary>
    /// Caller-side state of one outstanding call: the wait handle, the response slot and the
    /// keep-alive deadline that processKeepAlives checks.
    /// </summary>
    private sealed class PendingRpcRequest
    {
        private readonly int keepAliveSeconds;
        private readonly DateTime startTime;
        private int keepAliveReceived;
        private DateTime nextKeepAlive;

        public PendingRpcRequest(string requestId, DateTime startTime, AutoResetEvent waitHandle, int keepAliveSeconds)
        {
            this.RequestId = requestId;
            this.WaitHandle = waitHandle;
            this.startTime = startTime;
            this.keepAliveSeconds = keepAliveSeconds;
            this.Response = null;
            // The first keep-alive gets a full minute, whatever keepAliveSeconds is.
            this.nextKeepAlive = startTime.AddMinutes(1);
        }

        public string RequestId { get; }
        public AutoResetEvent WaitHandle { get; }
        public RpcResponseData Response { get; set; }

        public void OnKeepAliveReceived(DateTime now)
        {
            keepAliveReceived++;
            // Each keep-alive moves the deadline to now plus the stored period: a keep-alive at
            // second 10 with a 15 s period sets the deadline to second 25.
            nextKeepAlive = now.AddSeconds(keepAliveSeconds);
        }

        public bool CheckKeepAlive(DateTime now)
        {
            // Only a time strictly later than the deadline times out; a check exactly at the
            // deadline still passes.
            if (now > nextKeepAlive)
            {
                Response = new RpcResponseData(RequestId,
                    new TimeoutException(
                        $"Call started: {startTime}, Keep alive received: {keepAliveReceived}, Next keep alive expected: {nextKeepAlive}, Now: {now}"));
                nextKeepAlive =
                    DateTime.MaxValue; // wenn nächste Keep-Alive überschritten, auf Max setzen, so das kein weiteres Setzen von signaled auf'true'
                WaitHandle.Set();
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return $"Call {RequestId} started at {startTime} and received {keepAliveReceived} keep alive";
        }
    }

    /// <summary>
    /// Callee-side keep-alive sender for one executing request; the first keep-alive is due
    /// keepAliveSeconds after dispatch.
    /// </summary>
    private sealed class ProcessingRpcRequest
    {
        private readonly int keepAliveSeconds;
        private readonly IMessageBus messageBus;
        private readonly RpcRequestData request;
        private DateTime nextKeepAlive;

        public ProcessingRpcRequest(IMessageBus messageBus, RpcRequestData request, DateTime now, int keepAliveSeconds)
        {
            this.messageBus = messageBus;
            this.request = request;
            this.keepAliveSeconds = keepAliveSeconds;
            this.nextKeepAlive = now.AddSeconds(this.keepAliveSeconds);
        }

        public bool SendKeepAlive(DateTime now)
        {
            // Called every second, so with 10 s the keep-alives go out at about 10, 20 and 30
            // seconds after dispatch.
            if (now >= nextKeepAlive)
            {
                nextKeepAlive = now.AddSeconds(keepAliveSeconds);
                messageBus.Publish(request.ResponseExchangeName, new RpcResponseData(request.RequestId),
                    request.ResponseExchangeKey);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Creates the feature object on demand: a new one per request, unless isLocalSingleton, in
    /// which case one instance is built lazily under a lock and reused.
    /// </summary>
    private sealed class RegisteredRpcService
    {
        private readonly Func<object> creator;
        private readonly bool isLocalSingleton;
        private readonly object instanceAccess = new();
        private object instance;

        public RegisteredRpcService(string serviceName, Func<object> creator, bool isLocalSingleton, bool isGlobalSingleton)
        {
            ServiceName = serviceName;
            this.creator = creator;
            this.isLocalSingleton = isLocalSingleton;
            IsGlobalSingleton = isGlobalSingleton;
        }

        public string ServiceName { get; }
        public bool IsGlobalSingleton { get; }

        public object GetInstance()
        {
            if (!isLocalSingleton)
            {
                return creator();
            }

            lock (instanceAccess)
            {
                return instance ??= creator();
            }
        }
    }

    /// <summary>
    /// Counts calls and bytes per method, plus a running total, for one service; the counters use
    /// Interlocked so concurrent updates and reads don't lose counts.
    /// </summary>
    private sealed class ServiceStatistics
    {
        private readonly ConcurrentDictionary<string, StatisticCounter> messages = new();
        private readonly StatisticCounter total = new();
        public long TotalCalls => total.Calls;
        public long TotalBytes => total.Bytes;

        public void AddMessage(string message, int byteCount)
        {
            total.AddMessage(byteCount);
            messages.GetOrAdd(message, static _ => new StatisticCounter()).AddMessage(byteCount);
        }

        public override string ToString()
        {
            return
                $"Total: {total}{Environment.NewLine}    {string.Join(Environment.NewLine + "    ", messages.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}";
        }

        private sealed class StatisticCounter
        {
            private long messageBytes;
            private long messageCount;
            public long Calls => messageCount;
            public long Bytes => messageBytes;

            public void AddMessage(int byteCount)
            {
                Interlocked.Increment(ref messageCount);
                Interlocked.Add(ref messageBytes, byteCount);
            }

            public override string ToString()
            {
                return
                    $"Count = {Interlocked.Read(ref messageCount)}, Bytes = {Interlocked.Read(ref messageBytes)}";
            }
        }
    }
}
