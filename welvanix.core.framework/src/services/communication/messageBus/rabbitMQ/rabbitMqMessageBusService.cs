/*
 * Connects the message bus to a RabbitMQ broker over AMQP and uses the broker's HTTP management
 * API for checks and cleanup. LoadConfiguration gathers host, port, virtual host and credentials.
 * CreateModel opens the connection and a channel, and CloseModel closes the broker channel and
 * then the connection. Publish and subscribe exchanges are built around the broker channel, and
 * returned messages with known reply codes go to the unhandled-message callback. HasConsumer and
 * DeleteUnusedResources call the management API with basic authentication, and HasConsumer also
 * opens short-lived channels on the connection that CreateModel stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using welvanix.core.framework.extensions;

using Newtonsoft.Json.Linq;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace welvanix.core.framework.services.communication.messageBus.rabbitMQ
{
	using System.ComponentModel;
	using configuration;
	using constants.configuration;
	using interfaces.configuration;
	using interfaces.security;
	using constants.communication;
    
    /// <summary>
    /// RabbitMQ implementation of the message bus, with channels as the model type and strings as
    /// the publish exchange's key type.
    /// </summary>
    public sealed class RabbitMqMessageBusService: MessageBusService<IModel, RabbitMQConfigurationData, string>
    {
        /// <summary>
        /// AMQP reply codes that cause a returned message to be reported as unhandled; this is the
        /// same set of 17 codes that TranslateBrokerErrorCode lists explicitly.
        /// </summary>
        private readonly ushort[] unhandledReturnCodes = {312, 403, 504, 503, 311, 501, 541, 402, 313, 530, 404, 540, 406, 506, 405, 502, 505};
       
        /// <summary>
        /// Set only by CreateModel; HasConsumer opens its probe channels on it, and CloseModel
        /// closes it.
        /// </summary>
        private IConnection connection;

        /// <summary>
        /// Lists the exchange's bindings through the management API, picks the destination queues
        /// whose routing key matches, and returns true if at least one of them has a consumer.
        /// </summary>
        public override bool HasConsumer(string exchangeOrQueueName, string key)
        {
            List<string> queues = new List<string>();
            HttpWebRequest request;
            string uri = string.IsNullOrEmpty(configuration.ManagementUri) ? string.Format("{0}://{1}:{2}/api/exchanges/{3}/{4}/bindings/source", configuration.SslEnabled ? "https" : "http", configuration.HostName, configuration.ManagementPort, Uri.EscapeDataString(configuration.VirtualHost), Uri.EscapeDataString(exchangeOrQueueName)) : configuration.ManagementUri.TrimEnd('/') + "/api/exchanges/" + Uri.EscapeDataString(configuration.VirtualHost) + "/" + Uri.EscapeDataString(exchangeOrQueueName) + "/bindings/source";
            Stream stream = null;
            string result = null;

            request = WebRequest.CreateHttp(new Uri(uri));
            request.Method = "GET";
            request.ContentType = "application/json";
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.UserName + ":" + configuration.Password.ToUnsecureString())));

            // Any failure in the management call, such as an unknown exchange or refused
            // credentials, makes the method report no consumer instead of throwing.
            try
            {
                stream = request.GetResponse().GetResponseStream();

                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                stream?.Dispose();
            }

            // A null deserialization result is replaced by an empty array, which leads to the
            // fallback below.
            foreach (JToken binding in (JArray) objectSerializer.Deserialize<object>(result, true) ?? new JArray())
            {
                // A binding with an empty routing key matches every key; a binding with a
                // non-empty key counts only if it equals key exactly.
                if (!string.IsNullOrEmpty(binding.Value<string>("routing_key")))
                {
                    if (!(binding.Value<string>("routing_key")?.Equals(key) ?? false))
                    {
                        continue;
                    }
                }

                queues.Add(binding.Value<string>("destination"));
            }

            // When no binding matched, the name itself is treated as a queue, so the method also
            // works when given a queue name.
            if (queues.Count == 0)
            {
                queues.Add(exchangeOrQueueName);
            }

            // Each candidate queue is checked on its own temporary channel; an error, including
            // one raised when there is no connection yet, counts as no consumers for that queue.
            return queues.Any(queueName =>
            {
                try
                {
                    using (IModel model = connection.CreateModel())
                    {
                        return model.ConsumerCount(queueName) != 0;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Lists every queue in the virtual host and deletes each queue that has no ready messages
        /// and no consumers; management errors are not caught here and reach the caller.
        /// </summary>
        public override void DeleteUnusedResources()
        {
            HttpWebRequest request;
            string uri = string.IsNullOrEmpty(configuration.ManagementUri) ? string.Format("{0}://{1}:{2}/api/queues/{3}", configuration.SslEnabled ? "https" : "http", configuration.HostName, configuration.ManagementPort, Uri.EscapeDataString(configuration.VirtualHost)) : configuration.ManagementUri.TrimEnd('/') + "/api/queues/" + Uri.EscapeDataString(configuration.VirtualHost);
            Stream stream = null;
            string result;
            request = WebRequest.CreateHttp(new Uri(uri));
            request.Method = "GET";
            request.ContentType = "application/json";
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.UserName + ":" + configuration.Password.ToUnsecureString())));

            try
            {
                stream = request.GetResponse().GetResponseStream();

                if (stream == null)
                {
                    return;
                }

                using (StreamReader reader = new StreamReader(stream))
                    result = reader.ReadToEnd();
            }
            finally
            {
                stream?.Dispose();
            }

            // Each queue entry must carry "messages_ready", "consumers" and "name" fields.
            foreach (JToken queue in (JArray) objectSerializer.Deserialize<object>(result, true))
            {
                if (queue.Value<int>("messages_ready") == 0 && queue.Value<int>("consumers") == 0)
                {
                    // The if-empty and if-unused parameters make the broker check the conditions
                    // again at delete time, so a queue that gained a message or consumer after the
                    // listing is not removed.
                    request = WebRequest.CreateHttp(string.IsNullOrEmpty(configuration.ManagementUri) ? new Uri(string.Format("{0}://{1}:{2}/api/queues/{3}/{4}?if-empty=true&if-unused=true", configuration.SslEnabled ? "https" : "http", configuration.HostName, configuration.ManagementPort, Uri.EscapeDataString(configuration.VirtualHost), Uri.EscapeDataString(queue.Value<string>("name")))) : new Uri(configuration.ManagementUri.TrimEnd('/') + "/api/queues/" + Uri.EscapeDataString(configuration.VirtualHost) + "/" + Uri.EscapeDataString(queue.Value<string>("name")) + "?if-empty=true&if-unused=true"));
                    request.Method = "DELETE";
                    request.ContentType = "application/json";
                    request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.UserName + ":" + configuration.Password.ToUnsecureString())));
                    // The response is disposed at once so its connection is released; a failed
                    // delete throws and stops processing of the remaining queues.
                    request.GetResponse().Dispose();
                }
            }
        }

        /// <summary>
        /// The publish exchange sends on the shared broker channel.
        /// </summary>
        protected override PublishExchange<IModel, string> CreatePublishExchange(string exchangeName)
        {
            return new RabbitMQPublishExchange(exchangeName, broker);
        }

        protected override SubscribeAllExchange<IModel> CreateSubscribeAllExchange(string exchangeName, bool receiveExclusive)
        {
            // Subscribers also receive this host's name and process id, along with the
            // current-message holder, serializer and thread pool for delivering messages.
            return new RabbitMQSubscribeAllExchange(exchangeName, receiveExclusive, environment.HostName, environment.ProcessId, broker, currentMessage, objectSerializer, threadPool);
        }

        protected override SubscribeAnyExchange<IModel> CreateSubscribeAnyExchange(string exchangeName, bool receiveExclusive)
        {
            return new RabbitMQSubscribeAnyExchange(exchangeName, receiveExclusive, environment.HostName, environment.ProcessId, broker, currentMessage, objectSerializer, threadPool);
        }

        /// <summary>
        /// Only returned messages that carry a message id and a reply code from
        /// unhandledReturnCodes reach the callback; returns with other codes are ignored.
        /// </summary>
        protected override void RegisterUnhandledMessage(Action<string, int> onUnhandledMessageAction)
        {
            broker.BasicReturn += (sender, args) =>
            {
                if (!string.IsNullOrEmpty(args?.BasicProperties?.MessageId) && unhandledReturnCodes.Contains(args.ReplyCode))
                {
                    onUnhandledMessageAction(args.BasicProperties.MessageId, args.ReplyCode);
                }
            };
        }

        /// <summary>
        /// A CommunicationUri, when set, replaces the host, port, SSL, credential and automatic
        /// recovery settings; otherwise those come from the configuration fields.
        /// </summary>
        protected override IModel CreateModel()
        {
            ConnectionFactory connectionFactory;

            if (string.IsNullOrEmpty(configuration.CommunicationUri))
            {
                connectionFactory = new ConnectionFactory
                {
                    AutomaticRecoveryEnabled = true,
                    HostName = configuration.HostName,
                    Port = configuration.Port,
                    Ssl = new SslOption
                    {
                        Enabled = configuration.SslEnabled,
                        // Accepts the certificate only if every raised error is one of the configured ignorable errors.
                        CertificateValidationCallback = (sender, certificate, chain, errors) => ((((int) errors) & applicationConfiguration.GetValue<int>(CoreFrameworkApplicationConfigurationValues.RabbitMqSslIgnoredErrors)) == ((int) errors))
                    },
                    VirtualHost = configuration.VirtualHost,
                    UserName = configuration.UserName,
                    Password = configuration.Password.ToUnsecureString()
                };
            }
            else
            {
                connectionFactory = new ConnectionFactory
                {
                    Uri = new Uri(configuration.CommunicationUri)
                };
            }

            // The connection is kept in the field so that HasConsumer and CloseModel can use it
            // after this call.
            connection = connectionFactory.CreateConnection();

            return connection.CreateModel();
        }

        protected override void CloseModel()
        {
            // The channel is closed before its connection; a null reference is skipped.
            broker?.Close();
            connection?.Close();
        }

        /// <summary>
        /// Reads each setting with a default: localhost, port 5672, management port 15672, SSL off,
        /// vhost "/" and user "guest"; the password is looked up in the credential manager.
        /// </summary>
        protected override RabbitMQConfigurationData LoadConfiguration(IApplicationConfiguration applicationConfiguration, ICredentialManager credentialManager)
        {
            RabbitMQConfigurationData configurationData = new RabbitMQConfigurationData
            {
                CommunicationUri = this.applicationConfiguration.GetValue("rabbitMq.communicationUri", string.Empty),
                ManagementUri = this.applicationConfiguration.GetValue("rabbitMq.managementUri", string.Empty),
                HostName = this.applicationConfiguration.GetValue("rabbitMq.hostName", "localhost"),
                Port = this.applicationConfiguration.GetValue("rabbitMq.port", 5672),
                ManagementPort = this.applicationConfiguration.GetValue("rabbitMq.managementPort", 15672),
                SslEnabled = this.applicationConfiguration.GetValue("rabbitMq.ssl_enabled", false),
                VirtualHost = this.applicationConfiguration.GetValue("rabbitMq.vhost", "/"),
                UserName = this.applicationConfiguration.GetValue("rabbitMq.userName", "guest")
            };

            try
            {
                // The credential is stored under "rabbitmq\" plus the user name, and a null result
                // falls back to "guest".
                configurationData.Password = (this.credentialManager.GetUserPassword("rabbitmq\\" + configurationData.UserName) ?? "guest").ToSecureString();
            }
            catch (Win32Exception exception)
            {
                // Only this native error code also falls back to the default password; every other
                // Win32 error is rethrown.
                if (exception.NativeErrorCode == 1168)
                {
                    configurationData.Password = "guest".ToSecureString();
                }
                else
                {
                    throw;
                }
            }

            return configurationData;
        }

        /// <summary>
        /// Maps an AMQP reply code to an RpcErrorCodes value; for example, 312 gives NoConsumer and
        /// 530 gives AccessDenied.
        /// </summary>
        protected override int TranslateBrokerErrorCode(int errorCode)
        {
            switch (errorCode)
            {
                case 312: //No Route
                case 313: //No Consumers
                case 404: //Not Found
                    return (int) RpcErrorCodes.NoConsumer;

                case 403: //Access Refused
                case 530: //Not Allowed
                    return (int) RpcErrorCodes.AccessDenied;

                // Every other listed code, and any unlisted code through the default case, maps to
                // NotConnected.
                case 311: //Content Too Large
                case 402: //Invalid Path
                case 405: //Resource Locked
                case 406: //Precondition Failed
                case 501: //Frame Error
                case 502: //Syntax Error
                case 503: //Command Invalid
                case 504: //Channel Error
                case 505: //Unexpected Frame
                case 506: //Resource Error
                case 540: //Not Implemented
                case 541: //Internal Error
                    return (int) RpcErrorCodes.NotConnected;

                default:
                    return (int) RpcErrorCodes.NotConnected;
            }
        }
    }
}
