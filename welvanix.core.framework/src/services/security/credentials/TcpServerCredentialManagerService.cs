/*
 * Provides the TCP transport for the credential manager server, listening only on the loopback
 * address. CreateServer finds a usable port, starting from the configured one and moving downward,
 * and writes any non-default port to a configuration file. Server turns the listener's
 * asynchronous accept into a blocking call that the shutdown event can interrupt. ClientConnection
 * exchanges one line of request and one line of response over the accepted socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Credential Manager Server Service TCP implementation.
    /// </summary>
    [Critical]
    [AlwaysLoaded]
    public sealed class TcpServerCredentialManagerService : ServerCredentialManagerService
    {
        /// <summary>
        /// Used when no port is configured; the client falls back to the same constant.
        /// </summary>
        public const int DefaultServerPort = 35784;

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration = null;

        [InjectedService(RunLevel.Load)]
        private IApplicationPath applicationPath = null;

        [InjectedService(RunLevel.Load)]
        private IApplicationInfo applicationInfo = null;

        [InjectedService(RunLevel.Load)]
        private IFileSystem fileSystem = null;

        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer = null;

        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Guards the listener so that Dispose and the accept callback never work on it at the
            /// same time.
            /// </summary>
            private readonly object access = new object();
            private readonly AutoResetEvent clientConnected = new AutoResetEvent(false);
            private TcpClient connectedClient;
            private TcpListener listener;
            public Server(int port)
            {
                lock (this.access)
                {
                    SocketPermission socketPermission = new SocketPermission(NetworkAccess.Accept, TransportType.Tcp, "localhost", port);
                    // Demands permission to accept TCP connections on localhost at this port
                    // before the listener starts.
                    socketPermission.Demand();
                    this.listener = new TcpListener(IPAddress.Loopback, port);
                    this.listener.Start();
                }
            }
            public void Dispose()
            {
                lock (this.access)
                {
                    this.listener?.Stop();
                    this.listener?.Server.Close();
                    this.listener?.Server.Dispose();
                    // Setting the listener to null lets a late accept callback see that the server
                    // is gone and skip EndAccept.
                    this.listener = null;
                    this.clientConnected.Dispose();
                }
            }
            public IDisposable GetClientConnection(ManualResetEvent shutdown)
            {
                var waitHandles = new WaitHandle[] { this.clientConnected, shutdown };
                // Cleared before each accept so that a client from an earlier call cannot be
                // returned.
                this.connectedClient = null;
                lock (this.access)
                {
                    this.listener?.BeginAcceptSocket(this.acceptClientConnect, this);
                }
                // WaitAny returns 0 when a client connected and 1 when shutdown was signalled. In
                // the second case, or if the callback produced no client, null is returned and the
                // accept loop in ServerCredentialManagerService skips it.
                if (WaitHandle.WaitAny(waitHandles) != 0 || this.connectedClient == null)
                {
                    return null;
                }
                return new ClientConnection(this.connectedClient);
            }
            private void acceptClientConnect(IAsyncResult asyncResult)
            {
                var server = (Server)asyncResult.AsyncState;
                lock (server.access)
                {
                    // Completes the accept only while the listener is still bound; after Dispose
                    // has stopped the listener, the event is not set.
                    if (server.listener?.Server?.IsBound ?? false)
                    {
                        server.connectedClient = server.listener?.EndAcceptTcpClient(asyncResult);
                        server.clientConnected.Set();
                    }
                }
            }
        }

        private sealed class ClientConnection : IDisposable
        {
            private readonly StreamReader streamReader;
            private readonly StreamWriter streamWriter;

            private readonly TcpClient tcpClient;
            public ClientConnection(TcpClient tcpClient)
            {
                this.tcpClient = tcpClient;
                this.streamWriter = new StreamWriter(this.tcpClient.GetStream());
                this.streamReader = new StreamReader(this.tcpClient.GetStream());
            }

            public void Dispose()
            {
                this.streamReader.Dispose();
                this.streamWriter.Dispose();
                this.tcpClient.Dispose();
            }

            public string ReceiveRequest()
            {
                // Reads the request as a single line, matching the client's WriteLine.
                return this.streamReader.ReadLine();
            }

            public void SendResponse(string response)
            {
                this.streamWriter.WriteLine(response);
                this.streamWriter.Flush();
            }
        }

        /// <summary>
        /// Create the server connection
        /// </summary>
        /// <returns>The server connection</returns>
        protected override IDisposable CreateServer()
        {
            var serverPort = this.applicationConfiguration.GetValue("credentialManager.server.tcp.port", DefaultServerPort);
            // The configured port is kept so the search can tell when it has come back to where it
            // started.
            var configuredPort = serverPort;
            TcpServerCredentialManagerService.Server server;
            while (true)
            {
                try
                {
                    server = new TcpServerCredentialManagerService.Server(serverPort);
                    // When the server runs on a non-default port, that port is written to the
                    // configuration file so clients can find it.
                    if (serverPort != DefaultServerPort)
                    {
                        this.writeConfigFile(serverPort);
                    }
                    break;
                }
                catch (Exception)
                {
                    // On failure the next lower port is tried, and below 20000 the search wraps to
                    // DefaultServerPort. For example, if configured port 20000 fails, 19999 wraps
                    // to 35784, and the search then runs down to 20001 before it reaches 20000
                    // again.
                    serverPort--;
                    if (serverPort < 20000)
                    {
                        serverPort = DefaultServerPort;
                    }
                    if(serverPort == configuredPort)
                    {
                        // The search has come back to the configured port, so the exception from
                        // the last attempt is rethrown.
                        throw;
                    }
                    // Each candidate port is written to the configuration file before it is tried.
                    this.writeConfigFile(serverPort);
                    continue;
                }
            }
            return server;
        }

        /// <summary>
        /// Get a client connection from a server connection
        /// </summary>
        /// <param name="server">The server connection</param>
        /// <param name="shutdown">Shutdown event</param>
        /// <returns>The client connection</returns>
        protected override IDisposable GetClientConnection(IDisposable server, ManualResetEvent shutdown)
        {
            return ((Server)server).GetClientConnection(shutdown);
        }

        /// <summary>
        /// Get a request from a client connection
        /// </summary>
        /// <param name="clientConnection">The client connection</param>
        /// <returns>The request</returns>
        protected override string ReceiveRequest(IDisposable clientConnection)
        {
            return ((ClientConnection)clientConnection).ReceiveRequest();
        }

        /// <summary>
        /// Send a response to a client connection
        /// </summary>
        /// <param name="clientConnection">The client connection</param>
        /// <param name="response">The response</param>
        protected override void SendResponse(IDisposable clientConnection, string response)
        {
            ((ClientConnection)clientConnection).SendResponse(response);
        }

        /// <summary>
        /// Builds the file name from the product name and the application name with the
        /// welvanix.core.services. prefix removed, and overwrites the file with only the port
        /// setting.
        /// </summary>
        private void writeConfigFile(int port)
        {
            // On Unix each program has a machine configuration folder of its own; the installation's etc folder is read by all.
            var credentialsFileName = Path.Combine(Environment.OSVersion.Platform == PlatformID.Unix ? this.applicationPath.InstallationConfigurationPath : this.applicationPath.MachineConfigurationPath, this.applicationInfo.ProductName+"."+this.applicationInfo.ApplicationName.Replace("welvanix.core.services.",string.Empty)+".config.json");
            // The nested anonymous object serializes to JSON whose path mirrors the
            // credentialManager.server.tcp.port key read by CreateServer and by the client.
            this.fileSystem.WriteAllText(credentialsFileName, this.objectSerializer.Serialize(new { credentialManager = new { server = new { tcp = new { port = port } } } }, false));
        }
    }
}
