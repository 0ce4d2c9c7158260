/*
 * Runs the server side of the credential manager. Activation creates a transport-specific server
 * object and starts a background thread that accepts clients. Each client is handled on the thread
 * pool: an enciphered request is read, deserialized and dispatched to the injected
 * ICredentialManager, and an enciphered response is sent back. Subclasses supply the transport
 * through the four abstract methods. The shutdown event ends the accept loop and the stopped event
 * reports that the loop has ended, so Deactivate signals the first and waits on the second before
 * disposing the server.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Credential Manager Server Service base implementation.
    /// See http://msdn.microsoft.com/en-us/library/st9d9h7f.aspx
    /// </summary>
    [Critical]
    [AlwaysLoaded]
    public abstract class ServerCredentialManagerService : Service
    {
        /// <summary>
        /// Signalled by Deactivate. The accept loop polls it, and it is also passed to
        /// GetClientConnection so that a blocking wait can end early.
        /// </summary>
        private readonly ManualResetEvent shutdown = new ManualResetEvent(false);
        /// <summary>
        /// Set by receiveRequests when its loop exits, so Deactivate can wait for the accept
        /// thread.
        /// </summary>
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        [InjectedService(RunLevel.Load)]
        private IThreadPool threadPool = null;

        [InjectedService(RunLevel.Load)]
        private IThreadCreator threadCreator = null;

        [InjectedService(RunLevel.Load)]
        private ICredentialManager credentialManager = null;

        [InjectedService(RunLevel.Load)]
        private ICipher cipher = null;

        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer = null;

        /// <summary>
        /// Create the server connection
        /// </summary>
        /// <returns>The server connection</returns>
        protected abstract IDisposable CreateServer();

        /// <summary>
        /// Get a client connection from a server connection
        /// </summary>
        /// <param name="server">The server connection</param>
        /// <param name="shutdown">Shutdown event</param>
        /// <returns>The client connection</returns>
        protected abstract IDisposable GetClientConnection(IDisposable server, ManualResetEvent shutdown);

        /// <summary>
        /// Get a request from a client connection
        /// </summary>
        /// <param name="clientConnection">The client connection</param>
        /// <returns>The request</returns>
        protected abstract string ReceiveRequest(IDisposable clientConnection);

        /// <summary>
        /// Send a response to a client connection
        /// </summary>
        /// <param name="server">The server connection</param>
        /// <param name="response">The response</param>
        protected abstract void SendResponse(IDisposable server, string response);

        #region Service initialisation

        /// <summary>
        /// Activate the service
        /// </summary>
        protected override void Activate()
        {
            try
            {
                //It is done in a new thread because during the activation the CredentialManagerClientService don't work. And other services AlwaysLoad wait the activations of CredentialManagerService, and this way they can start the activation ant then check up the CredentialManagerServer
                LogDebug("Activate Start");
                base.Activate();
                // The server must exist before the accept thread starts, because receiveRequests
                // reads this field on its first pass.
                this.server = this.CreateServer();
                this.threadCreator.StartThread(this.receiveRequests, true, ThreadPriority.Normal, false, "Server-CredentialManager receive requests");
                LogDebug("Activate End");
            }
            catch (Exception ex)
            {
                Console.WriteLine("ServerCredentialManagerService activation failed: " + JsonConvert.SerializeObject(ex, Formatting.Indented));
                this.LogError(ex.ToString());
                // Rethrown after logging so that the activation failure still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Deactivate the service
        /// </summary>
        protected override void Deactivate()
        {
            base.Deactivate();
            this.shutdown.Set();
            // Waits at most 500 ms; if the accept thread has not finished by then, the events and
            // the server are disposed anyway.
            this.stopped.WaitOne(500);
            this.shutdown.Dispose();
            this.stopped.Dispose();
            this.server?.Dispose();
        }

        #endregion

        #region Private methods

        private IDisposable server;

        private void receiveRequests()
        {
            // WaitOne(0) checks the shutdown flag without blocking.
            while (!this.shutdown.WaitOne(0))
            {
                try
                {
                    LogDebug("acceptRequest Start");
                    var clientConnection = this.GetClientConnection(this.server, this.shutdown);
                    if (clientConnection != null)
                    {
                        // Each client is served on the thread pool, so the loop can go straight
                        // back to accepting the next connection.
                        this.threadPool.QueueUserWorkItem<IDisposable>(this.handleClient, clientConnection, ThreadPoolService.Priority.Normal);
                    }
                    LogDebug("acceptRequest End");
                }
                catch (SocketException ex)
                {
                    // Any socket error ends the loop for good; an interrupted error is treated as
                    // a normal stop and is not logged.
                    if (ex.SocketErrorCode != SocketError.Interrupted)
                    {
                        this.LogError(ex.ToString());
                    }
                    break;
                }
                catch (Exception ex)
                {
                    this.LogError(ex.ToString());
                    // Any other failure is logged and the loop keeps accepting.
                    continue;
                }
            }
            this.stopped.Set();
        }

        private void handleClient(IDisposable connection)
        {
            // The using block disposes the client connection whether the exchange succeeds or
            // throws.
            using (connection)
            {
                var request = this.ReceiveRequest(connection);
                // The cipher key is the upper-cased machine name, so the client must use the same
                // key. Failures here and in deserialization happen outside the try below, so
                // handleClient exits without sending a response.
                request = this.cipher.DecipherString(Environment.MachineName.ToUpper(), request);
                var requestData = this.objectSerializer.Deserialize<CredentialRequestData>(request, false);
                var resultData = new CredentialResponseData();
                try
                {
                    // Method codes: 1 reads a password into Result, 2 stores one and sets Result
                    // to true, 3 deletes one and leaves Result unset. Any other code raises
                    // MissingMethodException, which the catch turns into an Error message.
                    switch (Convert.ToInt32(requestData.Method))
                    {
                        case 1:
                            resultData.Result = this.credentialManager.GetUserPassword(requestData.UserName);
                            break;
                        case 2:
                            this.credentialManager.SetUserPassword(requestData.UserName, requestData.Password);
                            resultData.Result = true;
                            break;
                        case 3:
                            this.credentialManager.DeleteUserPassword(requestData.UserName);
                            break;
                        default:
                            throw new MissingMethodException();
                    }
                }
                catch (Exception ex)
                {
                    this.LogError(ex.ToString());
                    // Only the exception message goes back to the client; the full text goes to
                    // the log.
                    resultData.Error = ex.Message;
                }
                var response = this.objectSerializer.Serialize(resultData, false);
                response = this.cipher.CipherString(Environment.MachineName.ToUpper(), response);
                // Sent even after an error, so a request that reached the switch is answered with
                // either a Result or an Error.
                this.SendResponse(connection, response);
            }
        }

        #endregion
    }
}
