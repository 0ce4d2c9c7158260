/*
 * Provides the client transport for the credential manager over TCP on the loopback address. A
 * Connection is created, opened against the port stored under the same configuration key the
 * server uses, and then carries one line of request text and one line of response. The overrides
 * only cast to Connection, so they work only with objects made by CreateConnection.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services.security.credentials.windows;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Credential Manager Client Service TCP implementation.
    /// </summary>
    public sealed class TcpClientCredentialManagerService : ClientCredentialManagerService
    {
        private sealed class Connection : IDisposable
        {
            private readonly IApplicationConfiguration applicationConfiguration;
            private readonly TcpClient tcpClient;
            private StreamReader streamReader;
            private StreamWriter streamWriter;
            /// <summary>
            /// The TcpClient is created unconnected; Open makes the connection.
            /// </summary>
            public Connection(IApplicationConfiguration applicationConfiguration)
            {
                this.applicationConfiguration = applicationConfiguration;
                this.tcpClient = new TcpClient();
            }
            public void Dispose()
            {
                // Reader and writer are still null when Open failed or was never called, hence the
                // null checks; the TcpClient always exists and is disposed last.
                this.streamReader?.Dispose();
                this.streamWriter?.Dispose();
                this.tcpClient.Dispose();
            }
            public void Open()
            {
                try
                {
                    // Falls back to the server's default port constant when no port is configured,
                    // so by default both sides agree.
                    var port = this.applicationConfiguration.GetValue("credentialManager.server.tcp.port", TcpServerCredentialManagerService.DefaultServerPort);
                    tcpClient.Connect(System.Net.IPAddress.Loopback, port);
                    // Writer and reader wrap the same network stream, one for each direction.
                    this.streamWriter = new StreamWriter(this.tcpClient.GetStream());
                    this.streamReader = new StreamReader(this.tcpClient.GetStream());
                }
                catch (SocketException ex)
                {
                    // A refused or failed connection becomes
                    // CredentialManagerNotAvailableException, with the socket error as its cause.
                    throw new CredentialManagerNotAvailableException(ex);
                }
            }
            public void SendRequest(string request)
            {
                // Messages are delimited by newlines, so a request must not contain a line break.
                // Flush pushes the request out before the caller waits for the reply.
                this.streamWriter.WriteLine(request);
                this.streamWriter.Flush();
            }

            public string ReceiveResponse()
            {
                // Blocks until the server sends a full line, and returns null if the stream ends
                // first.
                return this.streamReader.ReadLine();
            }
        }

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration = null;

        /// <summary>
        /// Create a connection
        /// </summary>
        /// <returns>A connection</returns>
        protected override IDisposable CreateConnection()
        {
            return new Connection(this.applicationConfiguration);
        }

        /// <summary>
        /// Open a connection
        /// </summary>
        /// <param name="connection">The connection</param>
        protected override void OpenConnection(IDisposable connection)
        {
            ((Connection)connection).Open();
        }

        /// <summary>
        /// Send a request
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <param name="request">The request</param>
        protected override void SendRequest(IDisposable connection, string request)
        {
            ((Connection)connection).SendRequest(request);
        }

        /// <summary>
        /// Receive a response
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <returns>The response</returns>
        protected override string ReceiveResponse(IDisposable connection)
        {
            return ((Connection)connection).ReceiveResponse();
        }
    }
}
