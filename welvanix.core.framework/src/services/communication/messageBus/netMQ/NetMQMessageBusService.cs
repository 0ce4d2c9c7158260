/*
 * Builds the base message bus on a NetMQ broker. LoadConfiguration reads the connection settings.
 * CreateModel uses them to open either an in-process client on this process's broker service, or a
 * TCP client, wrapped in SSL when enabled. The Create...Exchange methods build publish and
 * subscribe exchanges on broker. Failed-delivery notices from publish exchanges go to the handler
 * stored by RegisterUnhandledMessage, and TranslateBrokerErrorCode maps broker codes onto RPC
 * error codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using welvanix.core.framework.constants.communication;
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.netMQ.clients;
using welvanix.core.framework.services.netMQ.procedureCalls;

namespace welvanix.core.framework.services.communication.messageBus.netMQ
{
    /// <summary>
    /// Message bus over the NetMQ broker: the broker of this process for "inProcessNetMQ",
    /// otherwise the broker reached over TCP at the configured host and port.
    /// </summary>
    public sealed class NetMQMessageBusService : MessageBusService<INetMQ, NetMQConnectionConfigurationData, long>, IProcedureCallManagerFactory<int>
    {
        /// <summary>
        /// Holds one handler, and a later registration replaces it. A failure reported before any
        /// registration is dropped by the null-conditional call.
        /// </summary>
        private Action<long, int> onUnhandledMessage;

        public override bool HasConsumer(string exchangeOrQueueName, string key)
        {
            return broker.HasConsumer(exchangeOrQueueName, key);
        }

        /// <summary>
        /// Only an in-process broker is cleaned from here; a broker service with its own socket
        /// does this on its maintenance interval.
        /// </summary>
        public override void DeleteUnusedResources()
        {
            // Does nothing when no broker service is registered or it holds no broker.
            ServiceManager.GetFeature<INetMQBrokerService>(false)?.NetMQBroker?.RemoveUnusedExchangesAndQueues();
        }

        public ProcedureCallManager<int> CreateProcedureCallManager(IProcedureCallStreamReader<int> procedureCallStreamReader, IProcedureCallStreamWriter<int> procedureCallStreamWriter, Dictionary<int, Action<object[]>> registeredProcedures, Action onReadFailed = null, Action onWriteFailed = null)
        {
            // The manager gets the caller's streams, procedures and failure callbacks, plus this
            // service's thread pool, logger and diagnostic log.
            return new NetMQProcedureCallManager<int>(procedureCallStreamReader, procedureCallStreamWriter, registeredProcedures, threadPool, ServiceManager.GetFeature<ILogger>(), onReadFailed, onWriteFailed, null, LogDiagnostic);
        }

        protected override PublishExchange<INetMQ, long> CreatePublishExchange(string exchangeName)
        {
            // Delivered (0) and processed (1) notices need no handling; any other code reports a
            // message that did not arrive.
            return new NetMQPublishExchange(exchangeName, broker, (messageId, notifyCode) =>
            {
                if (notifyCode != PublishNotifyCodes.MessageDelivered && notifyCode != PublishNotifyCodes.MessageProcessed)
                {
                    onUnhandledMessage?.Invoke(messageId, notifyCode);
                }
            });
        }

        protected override SubscribeAllExchange<INetMQ> CreateSubscribeAllExchange(string exchangeName, bool receiveExclusive)
        {
            // Subscribers are identified to the broker by host name and process id.
            return new NetMQSubscribeAllExchange(exchangeName, receiveExclusive, environment.HostName, environment.ProcessId, broker, currentMessage, objectSerializer, threadPool);
        }

        protected override SubscribeAnyExchange<INetMQ> CreateSubscribeAnyExchange(string exchangeName, bool receiveExclusive)
        {
            return new NetMQSubscribeAnyExchange(exchangeName, receiveExclusive, environment.HostName, environment.ProcessId, broker, currentMessage, objectSerializer, threadPool);
        }

        protected override void RegisterUnhandledMessage(Action<long, int> onUnhandledMessageAction)
        {
            onUnhandledMessage = onUnhandledMessageAction;
        }

        protected override INetMQ CreateModel()
        {
            INetMQ netMQ;

            // The in-process path opens no socket and attaches to the broker held by this
            // process's broker service.
            if (configuration.InProcessBroker)
            {
                netMQ = new InProcessNetMQ(ServiceManager.GetFeature<INetMQBrokerService>().NetMQBroker, configuration.ClientName);
            }
            else
            {
                // The TCP connect happens here and throws if the host cannot be reached. The one
                // stream serves for both reading and writing.
                Stream stream = new TcpClient(configuration.HostName, configuration.Port).GetStream();

                if (configuration.Ssl)
                {
                    // Accepts the certificate only if every raised error is one of the configured ignorable errors.
                    SslStream sslStream = new SslStream(stream, false, (sender, certificate, chain, errors) => (((int) errors) & applicationConfiguration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqSslIgnoredErrors)) == ((int) errors));
                    // The callback accepts only when (errors & mask) == errors, so
                    // AuthenticateAsClient throws otherwise. With mask 2
                    // (RemoteCertificateNameMismatch), errors 2 give 2 & 2 == 2 and pass, but
                    // errors 6 give 2, not 6, and fail.
                    sslStream.AuthenticateAsClient(configuration.HostName);
                    // From here the SSL stream replaces the raw one, so all later traffic goes
                    // through it.
                    stream = sslStream;
                }

                // One object is both reader and writer of the stream, and the label names the
                // endpoint in diagnostics.
                ProcedureCallBinaryStreamReaderWriter<int> streamReaderWriter = new ProcedureCallBinaryStreamReaderWriter<int>(stream, stream, $"netMQ client-stream to {configuration.HostName}:{configuration.Port}", null, LogDiagnostic);

                // The two lost-connection callbacks only log an error.
                netMQ = new NetworkStreamNetMQ(this, streamReaderWriter, streamReaderWriter, () => LogError("Connection to netMQ broker lost: read failed"), () => LogError("Connection to netMQ broker lost: write failed"), LogDiagnostic);
            }

            // Both kinds of client connect with the same settings, including tenant and
            // credentials.
            netMQ.Connect(configuration);

            return netMQ;
        }

        protected override void CloseModel()
        {
            // The null-conditional call makes closing before any model exists do nothing.
            broker?.Dispose();
        }

        protected override NetMQConnectionConfigurationData LoadConfiguration(IApplicationConfiguration applicationConfiguration, ICredentialManager credentialManager)
        {
            // The bus type is compared ignoring case, so "InProcessNetMQ" also selects the
            // in-process broker. Any other value, null included, means TCP. The client name joins
            // service manager name, host and process id, for example "Core (host1, 4711)".
            return new NetMQConnectionConfigurationData
            {
                InProcessBroker = "inProcessNetMQ".Equals(applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.MessageBusType), StringComparison.OrdinalIgnoreCase),
                HostName = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.NetMqHostName),
                Port = applicationConfiguration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.NetMqPort),
                Ssl = applicationConfiguration.GetValue<bool>(CoreFrameworkApplicationConfigurationValues.NetMqSslEnabled),
                Tenant = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.NetMqTenant),
                UserName = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.NetMqUser),
                Password = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.NetMqPassword),
                ClientName = $"{ServiceManager.Name} ({environment.HostName}, {environment.ProcessId})"
            };
        }

        protected override int TranslateBrokerErrorCode(int errorCode)
        {
            // Both not-delivered cases without a receiver become NoConsumer. Any code not listed
            // here, unknown ones included, becomes NotConnected.
            switch (errorCode)
            {
                case PublishNotifyCodes.MessageNotDeliveredExchangeOrQueueDoesNotExist:
                case PublishNotifyCodes.MessageNotDeliveredNoQueueBound:
                    return RpcErrorCodes.NoConsumer;

                case BrokerErrorCodes.AccessDenied:
                    return RpcErrorCodes.AccessDenied;

                case PublishNotifyCodes.MessageNotDeliveredTimeout:
                    return RpcErrorCodes.Timeout;

                default:
                    return RpcErrorCodes.NotConnected;
            }
        }
    }
}
