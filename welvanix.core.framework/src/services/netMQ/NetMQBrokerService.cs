/*
 * Runs a message broker as a service and, unless it is configured as in-process, exposes the
 * broker to remote clients through a TCP listener on IPv4. Load creates the broker when none was
 * passed in, registers status-logging and cleanup timers, binds the socket and starts an accept
 * chain. In that chain every accepted connection first schedules the next accept, then wraps its
 * socket in an optional SSL stream and hands it to a broker client that exchanges binary procedure
 * calls. Instantiate registers a five-second timer that publishes counters and message rates to
 * the system health client. Exit unregisters the timers, closes the socket under the lock the
 * accept chain uses, and disposes the broker only if this service created it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using Newtonsoft.Json;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.netMQ.broker;
using welvanix.core.framework.services.netMQ.broker.clients;
using welvanix.core.framework.services.netMQ.broker.interfaces;
using welvanix.core.framework.services.netMQ.procedureCalls;
using welvanix.core.framework.services.security.certificates;

namespace welvanix.core.framework.services.netMQ;

using interfaces.logging;
using threads;

/// <summary>
/// Implements a NetMQ broker service.
/// </summary>
public sealed class NetMQBrokerService
    : Service, INetMQBrokerService, IFeature, IProcedureCallManagerFactory<int>, IServicePostRequisites
{
    /// <summary>
    /// When true, statistics are enabled even if netMq.enableStatistics is false in configuration,
    /// because Load ORs the two values.
    /// </summary>
    private readonly bool enableStatistics;
    /// <summary>
    /// True only when the constructor received no broker. Exit disposes the broker only in that
    /// case, so a broker passed in by the caller stays alive for its owner.
    /// </summary>
    private readonly bool isBrokerOwner;

    /// <summary>
    /// Gets the thread creator.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IThreadCreator threadCreator;

    /// <summary>
    /// Gets the application configuration in use.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    /// <summary>
    /// Load reads the netMqPort parameter from it, which overrides the configured port.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private ICommandLine commandLine;

    /// <summary>
    /// Drives the performance, status-logging and maintenance timers; the ids it returns are kept
    /// so that Exit can unregister them.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IIntervalElapsed intervalElapsed;

    /// <summary>
    /// Supplies the server certificate for the SSL handshake when SSL is enabled for broker
    /// connections.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private ICertificates certificates;

    /// <summary>
    /// Used to take the counter snapshot that becomes the baseline for the next rate calculation.
    /// </summary>
    [InjectedService(RunLevel.Instantiate)]
    private IClone clone;

    /// <summary>
    /// The listening socket, which stays null with an in-process broker and is set back to null by
    /// Exit. It is read and written under socketAccess, and connectNewClient ends the accept chain
    /// once it sees null.
    /// </summary>
    private Socket serverSocket;

    /// <summary>
    /// Registered in Instantiate, so it is set whichever broker mode is configured.
    /// </summary>
    private int performanceCounterIntervalElapsedHandlerId;
    /// <summary>
    /// Stays 0 when Load skips the network setup for an in-process broker; Exit still passes it to
    /// UnregisterIntervalElapsedHandler.
    /// </summary>
    private int statusIntervalElapsedHandlerId;
    /// <summary>
    /// Registered together with statusIntervalElapsedHandlerId and, like it, left at 0 for an
    /// in-process broker.
    /// </summary>
    private int maintenanceIntervalElapsedHandlerId;

    /// <summary>
    /// Fetched lazily from the service manager on each performance tick, until the lookup returns
    /// an instance.
    /// </summary>
    private ISystemHealthClient systemHealthClient;

    /// <summary>
    /// Passing a broker makes this service only a user of it. Passing null lets Load create one and
    /// marks this service as its owner.
    /// </summary>
    public NetMQBrokerService(
        NetMQBroker netMQBroker = null,
        bool enableStatistics = false)
    {
        this.enableStatistics = enableStatistics;
        isBrokerOwner = netMQBroker == null;

        NetMQBroker = netMQBroker;
    }

    /// <summary>
    /// Gets the NetMQ broker in use.
    /// </summary>
    public NetMQBroker NetMQBroker { get; private set; }

    /// <summary>
    /// Object used for socket access.
    /// </summary>
    private readonly object
        socketAccess = new();

    #region IProcedureCallManagerFactory members

    /// <summary>
    /// Factory-Method to create a stream-based procedure call manager.
    /// </summary>
    /// <param name="procedureCallStreamReader">The stream to read RPC calls from.</param>
    /// <param name="procedureCallStreamWriter">The stream to write RPC calls to.</param>
    /// <param name="registeredProcedures">The list of locally registered RPCs.</param>
    /// <param name="onReadFailed">Callback method called, if read failed.</param>
    /// <param name="onWriteFailed">Callback method called, if write failed.</param>
    /// <returns>Returns the created procedure call manager, <c>null</c> otherwise.</returns>
    public ProcedureCallManager<System.Int32> CreateProcedureCallManager(
        IProcedureCallStreamReader<int> procedureCallStreamReader,
        IProcedureCallStreamWriter<int> procedureCallStreamWriter,
        System.Collections.Generic.Dictionary<System.Int32, System.Action<System.Object[]>> registeredProcedures,
        Action onReadFailed = null,
        Action onWriteFailed = null)
    {
        // The returned manager starts its reader loop in its own constructor, so it is already
        // reading when handed back. The thread pool and logger are looked up as features on every
        // call; if the pool lookup yields null, the manager constructor throws
        // ArgumentNullException.
        return new NetMQProcedureCallManager<int>(
            procedureCallStreamReader,
            procedureCallStreamWriter,
            registeredProcedures,
            ServiceManager.GetFeature<IThreadPool>(),
            ServiceManager.GetFeature<ILogger>(),
            onReadFailed,
            onWriteFailed,
            (action, name) => threadCreator.CreateThread(
                action,
                false,
                ThreadPriority.Normal,
                name),
            LogDiagnostic);
    }

    #endregion
    
    #region IServicePostRequisites members

    /// <summary>
    /// Names IMessageBus as a post-requisite for the Load run level only; for every other run level
    /// the method returns null rather than an empty sequence.
    /// </summary>
    public System.Collections.Generic.IEnumerable<System.Type> GetPostRequisiteServiceTypes(
        RunLevel
            runLevel)
    {
        if (runLevel != RunLevel.Load)
        {
            return null;
        }

        return new []
               {
                   typeof(IMessageBus)
               };
    }
    
    #endregion
    
    /// <summary>
    /// Initializes data describing the current instance of type <see cref="T:welvanix.core.framework.services.netMQ.NetMQBrokerService"/>.
    /// Prepares the broker service for remote client connections.
    /// </summary>
    protected override void Load()
    {
        // Collects one progress line per startup step. It is logged once at the end, or just
        // before the error in the catch block, so the log shows how far startup got.
        var infoBuilder = new StringBuilder();

        base.Load();

        try
        {
            // Skipped when a broker was injected through the constructor.
            if (NetMQBroker == null)
            {
                infoBuilder
                    .Append("Creating broker:")
                    .AppendLine()
                    .Append("  - instantiating NetMQBroker ...");

                // Statistics are on if either the constructor flag or netMq.enableStatistics is
                // true, and the statistic interval defaults to 1 second. The diagnostic sends each
                // level both to the service manager's diagnostic log, tagged with the level name,
                // and to this service's own log.
                NetMQBroker = new(
                    enableStatistics
                                   || applicationConfiguration
                                      .GetValue(
                                          "netMq.enableStatistics",
                                          false),
                    applicationConfiguration
                        .GetValue(
                            "netMq.statisticIntervalSeconds",
                            1),
                    new NetMQDiagnostic(
                        msg =>
                        {
                            ServiceManager
                                .LogDiagnostic(
                                    "Error",
                                    msg);

                            LogError(msg);
                        },
                        msg =>
                        {
                            ServiceManager
                                .LogDiagnostic(
                                    "Warning",
                                    msg);

                            LogWarning(msg);
                        },
                        msg =>
                        {
                            ServiceManager
                                .LogDiagnostic(
                                    "Info",
                                    msg);

                            LogInfo(msg);
                        },
                        msg =>
                        {
                            ServiceManager
                                .LogDiagnostic(
                                    "Debug",
                                    msg);

                            LogDebug(msg);
                        }),
                    (action, name) => threadCreator.CreateThread(
                        action,
                        false,
                        ThreadPriority.Normal,
                        name));

                infoBuilder
                    .AppendLine()
                    .Append("  + NetMQBroker instantiated");
            }

            // netMq.inProcessBroker defaults to true. In that case only the broker object exists:
            // there are no timers, no socket and no remote clients.
            if (!applicationConfiguration.GetValue(
                    "netMq.inProcessBroker",
                    true))
            {
                infoBuilder
                    .AppendLine()
                    .Append("Initializing broker:");

                #region Create time interval handlers

                infoBuilder
                    .AppendLine()
                    .Append("  - registering time interval handler ...");

                // Clamped to the range 1 to 900 seconds: a configured 0 becomes 1, 1200 becomes
                // 900, and the default 60 stays 60. The value is passed once at registration, so
                // later configuration changes do not alter the interval.
                statusLogIntervalSeconds = Math.Max(
                    1,
                    Math.Min(
                        900,
                        applicationConfiguration
                            .GetValue(
                                "netMq.statusLogging.intervalSeconds",
                                60)));

                statusIntervalElapsedHandlerId = intervalElapsed
                    .RegisterIntervalElapsedHandler(
                        statusLogIntervalSeconds,
                        (_, _) =>
                        {
                            // The enabled flag is read on every tick, so status logging follows
                            // the configuration without re-registering the handler.
                            if (applicationConfiguration.GetValue(
                                    "netMq.statusLogging.enabled",
                                    false))

                            {
                                LogDebug(
                                    $"Current broker status: {JsonConvert.SerializeObject(NetMQBroker.GetStatus(), Formatting.Indented)}");
                            }
                        });

                // Every 10 seconds the broker is asked to drop the exchanges and queues it no
                // longer uses.
                maintenanceIntervalElapsedHandlerId = intervalElapsed
                    .RegisterIntervalElapsedHandler(
                        10,
                        (_, _) =>
                        {
                            NetMQBroker.RemoveUnusedExchangesAndQueues();
                        });

                infoBuilder
                    .AppendLine()
                    .Append("  + time interval handler registered");

                #endregion

                #region Create socket for remote client connections    

                infoBuilder
                    .AppendLine()
                    .Append("Setting up network:");

                infoBuilder
                    .AppendLine()
                    .Append("  - creating TCP/IPv4 socket ...");

                // This is an IPv4 stream socket, so only IPv4 clients can connect; exclusive
                // address use is turned off.
                serverSocket = new(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp)
                               {
                                   ExclusiveAddressUse = false
                               };

                infoBuilder
                    .AppendLine()
                    .Append("  + TCP/IPv4 socket created");

                // The port comes from netMq.port (default 23456) and is then replaced by the
                // netMqPort command-line value if that parses as an integer. The configured port
                // is also the lookup default, so without the parameter it parses back to itself.
                // For example, netMqPort=24000 gives 24000, while netMqPort=abc keeps the
                // configured port.
                int port = applicationConfiguration.GetValue(
                    "netMq.port",
                    23456);

                if (int.TryParse(
                        commandLine.GetParameterValue(
                            "netMqPort",
                            port.ToString()),
                        out var x))
                {
                    port = x;
                }

                infoBuilder
                    .AppendLine()
                    .Append(
                        $"  - binding socket to port {port} on all IPv4 interfaces ...");

                // IPAddress.Any binds the socket on every IPv4 interface of the host.
                serverSocket.Bind(
                    new IPEndPoint(
                        IPAddress.Any,
                        port));

                infoBuilder
                    .AppendLine()
                    .Append(
                        $"  + socket bound to port {port} on all IPv4 interfaces");

                infoBuilder
                    .AppendLine()
                    .Append(
                        $"  - start listening on port {port} and all IPv4 interfaces ...");

                // Up to 100 pending connections may queue before they are accepted.
                serverSocket.Listen(
                    100);

                infoBuilder
                    .AppendLine()
                    .Append(
                        $"  + waiting for incoming client connections on port {port} and all IPv4 interfaces");
                        
                // Starts the accept chain. Each accepted connection starts the next accept, so
                // only one accept is outstanding at any time.
                connectNewClient();

                #endregion
            }
        }
        catch (Exception exception)
        {
            // Logs the progress collected so far, then the error, and rethrows so that the failure
            // reaches the caller of Load.
            if (infoBuilder.Length > 0)
            {
                LogInfo(
                    infoBuilder
                        .ToString());
            }

            LogError(
                $"Error while broker startup: {exception}");

            throw;
        }

        if (infoBuilder.Length > 0)
        {
            LogInfo(
                infoBuilder
                    .ToString());
        }
    }
    
    /// <summary>
    /// Initializes data describing the current instance of type <see cref="NetMQBrokerService"/>.
    /// </summary>
    protected override void Instantiate()
    {
        base.Instantiate();

        #region Create performance counter interval handlers

        // Registered here rather than in Load, so counters are published every 5 seconds even for
        // an in-process broker.
        performanceCounterIntervalElapsedHandlerId = intervalElapsed
            .RegisterIntervalElapsedHandler(
                5,
                updateSystemHealthDetails);

        #endregion
    }
    
    /// <summary>
    /// The timers are unregistered first, so that no handler is registered any more when the broker
    /// is disposed below. Closing the socket under socketAccess means a concurrent connectNewClient
    /// either finishes its accept call first or sees null and ends the chain.
    /// </summary>
    protected override void Exit()
    {
        intervalElapsed.UnregisterIntervalElapsedHandler(performanceCounterIntervalElapsedHandlerId);
        intervalElapsed.UnregisterIntervalElapsedHandler(statusIntervalElapsedHandlerId);
        intervalElapsed.UnregisterIntervalElapsedHandler(maintenanceIntervalElapsedHandlerId);

        lock (socketAccess)
        {
            serverSocket?.Close();
            serverSocket?.Dispose();
            serverSocket = null;
        }
        
        // A broker passed into the constructor belongs to whoever created it and is left running.
        if (isBrokerOwner)
        {
            NetMQBroker?.Dispose();
            NetMQBroker = null;
        }

        base.Exit();
    }
    
    /// <summary>
    /// Last performance counter data. 
    /// </summary>
    private BrokerPerformanceCounterData
        lastPerformanceCounter = new();

    /// <summary>
    /// Updates the current performance counters.
    /// </summary>
    private void updateSystemHealthDetails(
        DateTime lastIntervalTime,
        DateTime now)
    {
        try
        {
            // lastIntervalTime and now are supplied by the interval service, and their difference
            // is the divisor for the per-second rates.
            var deltaTime = now.Subtract(lastIntervalTime);

            // A zero or negative interval would make the rate a division by zero or by a negative
            // number, so the tick is skipped and the baseline does not move.
            if (deltaTime.TotalSeconds <= 0)
            {
                return;
            }

            // The result of CloneObject, rather than the broker's live counter object, becomes
            // lastPerformanceCounter at the end of the tick.
            var performanceCounter = clone.CloneObject(
                NetMQBroker.PerformanceCounter);

            // The ??= retries the lookup on each tick while no client is available. The ?. below
            // then skips publishing, yet the baseline is still updated.
            systemHealthClient ??= ServiceManager.GetFeature<ISystemHealthClient>();

            // Keys 100 to 104 carry the current counts, and keys 105 and 106 carry the rounded
            // per-second rates. For example, a published count of 1000 at the previous tick and
            // 1600 now, 5 seconds apart, gives (1600 - 1000) / 5 = 120 for key 105.
            systemHealthClient?.SetComponentHealthDetails(
                new()
                {
                    [100] = performanceCounter.ConnectionCount,
                    [101] = performanceCounter.ExchangeCount,
                    [102] = performanceCounter.QueueCount,
                    [103] = performanceCounter.PublishedMessageCount,
                    [104] = performanceCounter.ProcessedMessageCount,
                    [105] = Convert.ToInt32(
                        Math.Round(
                            (performanceCounter.PublishedMessageCount - lastPerformanceCounter.PublishedMessageCount)
                            / deltaTime.TotalSeconds)),
                    [106] = Convert.ToInt32(
                        Math.Round(
                            (performanceCounter.ProcessedMessageCount - lastPerformanceCounter.ProcessedMessageCount)
                            / deltaTime.TotalSeconds))
                });

            // Becomes the baseline for the next tick. On the first tick the baseline is the
            // instance created by the field initializer.
            lastPerformanceCounter = performanceCounter;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The interval in seconds for status logging.
    /// </summary>
    private int statusLogIntervalSeconds = 1;
    
    #region Connect client

    /// <summary>
    /// Initiates the next asynchronous acceptance of a remote client connection.
    /// </summary>
    private void connectNewClient()
    {
        // Set only when AcceptAsync completes synchronously, so that the handler can be invoked
        // after the lock is released.
        SocketAsyncEventArgs acceptedArgs = null;

        lock (socketAccess)
        {
            // Exit has closed and cleared the socket, so no further accept is started and the
            // chain ends.
            if (serverSocket == null)
            {
                return;
            }

            try
            {
                // A fresh SocketAsyncEventArgs is used for each accept, and
                // onSocketClientConnected disposes it in every path.
                var socketArgs = new SocketAsyncEventArgs();
                socketArgs.Completed += onSocketClientConnected;

                // False means the accept completed synchronously and Completed will not fire, so
                // the handler is called directly, after the lock is left.
                if (serverSocket.AcceptAsync(socketArgs) == false)
                {
                    acceptedArgs = socketArgs;
                }
            }
            catch (SocketException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exception)
            {
                // Socket errors and thread interruptions end silently, while other exceptions are
                // logged by message only. In every catch case no further accept is scheduled from
                // here, so the chain stops.
                LogError(exception.Message);
            }
        }

        // Outside the lock, so a client's SSL handshake holds up neither Exit nor other accepts.
        if (acceptedArgs != null)
        {
            // The handler calls connectNewClient first, so consecutive synchronous accepts
            // continue through nested calls on this thread.
            onSocketClientConnected(
                this,
                acceptedArgs);
        }
    }
        
    /// <summary>
    /// Event handler for asynchronously created client connections.
    /// </summary>
    private void onSocketClientConnected(
        object sender,
        SocketAsyncEventArgs args)
    {
        // Holds the progress for this connection; it is logged at the end on success, or before
        // the error in the catch block.
        var infoBuilder = new StringBuilder();
        // Declared outside the try so the catch block can dispose whichever stream exists: the
        // plain network stream or the SSL wrapper around it.
        Stream networkStream = null;
        
        try
        {
            // The next accept is started before this connection is set up, so a slow or stalled
            // SSL handshake does not hold back other clients.
            connectNewClient();

            var socket = args.AcceptSocket;

            // A failed or aborted accept leaves AcceptSocket null or unconnected and falls through
            // to the warning branch.
            if (socket != null
                && socket.Connected
                && (socket.IsBound || socket.LocalEndPoint != null)) // Mono leaves IsBound false on accepted sockets
            {
                infoBuilder
                    .Append($"Initialize client connection from {socket.RemoteEndPoint}:");
                
                LogDiagnostic(
                    $"Client connected from {socket.RemoteEndPoint}");

                // ownsSocket is true, so disposing the stream also closes the accepted socket.
                networkStream = new NetworkStream(
                    socket,
                    FileAccess.ReadWrite, true);

                infoBuilder
                    .AppendLine()
                    .Append("  + network stream created");
                    
                // The setting is read for each accepted connection rather than once at startup.
                if (applicationConfiguration.GetValue<bool>(
                        CoreFrameworkApplicationConfigurationValues.NetMqSslEnabled))
                {
                    // leaveInnerStreamOpen is false, so disposing the SSL stream also disposes the
                    // network stream and, through it, the socket.
                    var sslStream = new SslStream(
                        networkStream,
                        false);

                    // From here on, the reader/writer and the cleanup in the catch block use the
                    // SSL layer.
                    networkStream = sslStream;

                    infoBuilder
                        .AppendLine()
                        .Append("  + SSL stream created");

                    // A client silent for 60 seconds fails the handshake, as the broker counts a
                    // connection without keep-alive for 60 seconds as dead.
                    socket.ReceiveTimeout = 60000;
                    sslStream.AuthenticateAsServer(
                        certificates.GetCertificate(
                            CertificatesService.NetMqSslPrivateCertificateId));
                    // A value of 0 removes the limit again, so reads after the handshake block
                    // without a timeout.
                    socket.ReceiveTimeout = 0;

                    infoBuilder
                        .AppendLine()
                        .Append("  + SSL authentication as server finished");
                }

                // One object serves as both reader and writer over the same stream. The name
                // includes the remote endpoint so that connections can be told apart in
                // diagnostics.
                var streamReaderWriter = new ProcedureCallBinaryStreamReaderWriter<int>(
                    networkStream,
                    networkStream,
                    $"netMQ server-stream from endpoint {socket.RemoteEndPoint}",
                    (action, name) => threadCreator.CreateThread(
                        action,
                        false,
                        ThreadPriority.Normal,
                        name),
                    LogDiagnostic);

                infoBuilder
                    .AppendLine()
                    .Append("  + RPC-handler created");
                    
                // The broker client receives the broker, this service and the reader/writer for
                // both directions; it is not kept in a field here.
                var client = new NetworkStreamNetMQBrokerClient(
                    NetMQBroker,
                    this,
                    streamReaderWriter,
                    streamReaderWriter,
                    LogDiagnostic);

                if (client.Equals(null))
                {
                    LogError(
                        $"Failed to create client for connection {socket.RemoteEndPoint}!");
                }
                else
                {
                    infoBuilder
                        .AppendLine()
                        .Append("  + Broker-Stub created");                   
                }
            }
            else if (ServiceManager.CurrentRunLevel < RunLevel.Deactivate)
            {
                LogWarning(
                    "No client connection accepted!");
                
                LogDiagnostic(
                    "No client connection accepted!");
            }
        }
        catch (Exception exception)
        {
            // Logs the progress so far, and then the error together with the SocketError reported
            // for the accept.
            if (infoBuilder.Length > 0)
            {
                LogInfo(
                    infoBuilder
                        .ToString());
            }

            LogError(
                $"Error while establishing connection to client: {exception}\nsocketError = {args.SocketError}");

            // Disposing the stream closes the socket it owns. The socket is also disposed
            // directly, which covers a failure that happened before any stream was created.
            networkStream?.Dispose();
            args.AcceptSocket?.Dispose();

            // Cleared so the progress is not logged a second time after the catch block.
            infoBuilder.Length = 0;
        }
        finally
        {
            // Runs on success and failure alike; each accept uses its own args object, created in
            // connectNewClient.
            args.Dispose();
        }

        if (infoBuilder.Length > 0)
        {
            LogInfo(
                infoBuilder
                    .ToString());
        }
    }

    #endregion

    /// <summary>
    /// Implements a NetMQ diagnostic instance.
    /// </summary>
    private sealed class NetMQDiagnostic
        : INetMQDiagnostic
    {
        /// <summary>
        /// Holds one delegate per log level. Any of them may be null, in which case messages of
        /// that level are dropped.
        /// </summary>
        private readonly Action<string>
            logError;

        private readonly Action<string>
            logWarning;

        private readonly Action<string>
            logInformation;

        private readonly Action<string>
            logDebug;

        /// <summary>
        /// Creates an instance of type <see cref="NetMQDiagnostic"/>.
        /// </summary>
        /// <param name="logError">Method log errors.</param>
        /// <param name="logWarning">Method log warnings.</param>
        /// <param name="logInformation">Method log information.</param>
        /// <param name="logDebug">Method log debug messages.</param>
        public NetMQDiagnostic(
            Action<string>
                logError,
            Action<string>
                logWarning,
            Action<string>
                logInformation,
            Action<string>
                logDebug)
        {
            this.logError = logError;
            this.logWarning = logWarning;
            this.logInformation = logInformation;
            this.logDebug = logDebug;
        }

        /// <summary>
        /// Writes an <code>Error</code> message.
        /// </summary>
        /// <param name="message">The error message to write.</param>
        public void LogError(
            string
                message)
        {
            try
            {
                // Exceptions from the delegate are swallowed here and in the other three methods,
                // so a failing log call never reaches the broker code that reported the message.
                logError?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes an <code>Warning</code> message.
        /// </summary>
        /// <param name="message">The warning message to write.</param>
        public void LogWarning(
            string
                message)
        {
            try
            {
                logWarning?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes an <code>Information</code> message.
        /// </summary>
        /// <param name="message">The information message to write.</param>
        public void LogInfo(
            string
                message)
        {
            try
            {
                logInformation?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes an <code>Debug</code> message.
        /// </summary>
        /// <param name="message">The debug message to write.</param>
        public void LogDebug(
            string
                message)
        {
            try
            {
                logDebug?.Invoke(message);
            }
            catch
            {
            }
        }
    }
}
