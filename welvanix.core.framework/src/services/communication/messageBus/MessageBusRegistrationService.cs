/*
 * Reads the configured message bus type during the Configure stage and registers the matching
 * message bus service with the service manager. The in-memory and in-process NetMQ types keep
 * their broker in static fields, so all instances of this class in one process reuse the same
 * broker. A stopped in-memory bus is replaced with a fresh one. The NetMQ and RabbitMQ types get a
 * new bus service on every call. Unknown types throw NotSupportedException.
 */
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services.communication.inMemory;
using welvanix.core.framework.services.communication.messageBus.netMQ;
using welvanix.core.framework.services.communication.messageBus.rabbitMQ;
using welvanix.core.framework.services.netMQ;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;

namespace welvanix.core.framework.services.communication.messageBus
{
    public class MessageBusRegistrationService : Service
    {        
        /// <summary>
        /// Both fields are injected for the Configure stage, which is the stage in which Configure
        /// below reads the configuration.
        /// </summary>
        [InjectedService(RunLevel.Configure)] 
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Configure)]
        private IApplicationConfigurationLoader applicationConfigurationLoader;

        /// <summary>
        /// Static so brokers are shared across registrations, and in-process instances reuse one
        /// bus.
        /// </summary>
        protected static InMemoryMessageBusService inMemoryMessageBusBroker;
        /// <summary>
        /// The code below checks this broker only for null and never for a stopped state, unlike
        /// the in-memory broker.
        /// </summary>
        protected static NetMQBrokerService inProcessNetMQBroker;

        protected override void Configure()
        {
            base.Configure();

            var messageBusType = applicationConfiguration.GetValue<string>(CoreFrameworkApplicationConfigurationValues.MessageBusType);
            LogDiagnostic(messageBusType);
            // Matching ignores case. A missing configuration value throws a NullReferenceException
            // here.
            switch ((messageBusType).ToLower())
            {
                case "inmemory" :
                    // Only the first registration passes true; later ones register the shared bus
                    // with false, unlike the other branches.
                    if (inMemoryMessageBusBroker == null || inMemoryMessageBusBroker.IsStopped)
                        this.ServiceManager.RegisterService<IMessageBus>(inMemoryMessageBusBroker = new InMemoryMessageBusService(false), true);
                    else
                        this.ServiceManager.RegisterService<IMessageBus>(inMemoryMessageBusBroker, false);
                    break;
                case "inmemorysync":
                    // The synchronous flag only takes effect when this branch creates the bus. If
                    // an earlier "inmemory" registration created it, this branch reuses that
                    // asynchronous bus.
                    if (inMemoryMessageBusBroker == null || inMemoryMessageBusBroker.IsStopped)
                        this.ServiceManager.RegisterService(inMemoryMessageBusBroker = new InMemoryMessageBusService(true), true);
                    else
                        this.ServiceManager.RegisterService(inMemoryMessageBusBroker, true);
                    break;
                case "inprocessnetmq":
                    // The first instance starts the broker; later ones wrap its inner broker with
                    // a false flag.
                    if (inProcessNetMQBroker == null)
                    {
                        // The new broker's statistics setting comes from configuration. Later
                        // instances wrap this broker's inner NetMQ broker and do not read that
                        // setting.
                        this.ServiceManager.RegisterService(inProcessNetMQBroker = new NetMQBrokerService(null, 
                            enableStatistics: applicationConfiguration.GetValue<bool>(CoreFrameworkApplicationConfigurationValues.NetMqEnableStatistics)), true);
                    }
                    else
                    {
                        // use existing broker
                        this.ServiceManager.RegisterService(new NetMQBrokerService(inProcessNetMQBroker.NetMQBroker, false), true);
                    }

                    // Each instance registers its own bus service, even when the broker behind it
                    // is shared.
                    this.ServiceManager.RegisterService(new NetMQMessageBusService(), true);

                    break;
                case "netmq":
                    this.ServiceManager.RegisterService(new NetMQMessageBusService(), true);
                    break;
                case "rabbitmq":
                    this.ServiceManager.RegisterService(new RabbitMqMessageBusService(), true);
                    break;
                default:
                    // The message shows the value as configured, while the match above used its
                    // lower-cased form.
                    throw new System.NotSupportedException($"message bus type '{messageBusType}' is not supported.");
            }
        }
    }
}
