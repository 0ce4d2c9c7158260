/*
 * Sends and receives system control notifications on the message bus topic "system" with routing
 * key "control". The public methods publish database-changed or terminate requests stamped with
 * this process's host name and process id. Load subscribes to the same topic, and
 * onProcessControlNotification drops messages this process sent itself. It shuts the program down
 * when a terminate request matches this host and process or component type, and passes database
 * changes to the optional callback. Load has to run before the publish methods, because it fills
 * in the sender fields.
 */
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.data.system;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.system;

using constants_services = welvanix.core.framework.constants.services;
using SystemControlCode = welvanix.core.framework.constants.system.ControlCodes;

namespace welvanix.core.framework.services.system
{
    public sealed class SystemControlService
        : Service, ISystemControl, IFeature
    {
        #region Constructors

        /// <summary>
        /// componentType is a bit mask tested against the ComponentType of incoming terminate
        /// requests. onDatabaseChanged may be null; database-changed notifications are then
        /// received but ignored.
        /// </summary>
        public SystemControlService(Int32 componentType, Action<ServiceManager>? onDatabaseChanged = null)
        {
            this.componentType = componentType;
            this.onDatabaseChanged = onDatabaseChanged;
        }

        #endregion Constructors

        #region Fields

        readonly Int32 componentType;
        readonly Action<ServiceManager>? onDatabaseChanged;

        /// <summary>
        /// Subscription id returned by Subscribe in Load and handed back to Unsubscribe in Exit.
        /// </summary>
        Int32 consumerId;
        Int32 processId;
        String? dnsHostName;

        [InjectedService(constants_services.RunLevel.Load)]
        private IMessageBus messageBus;
        [InjectedService(constants_services.RunLevel.Load)]
        private IProgram program;
        [InjectedService(constants_services.RunLevel.Load)]
        private IEnvironment environment;

        #endregion Fields

        #region Methods

        ///<inheritdoc/>
        public void NotifyDatabaseChanged()
        {
            messageBus.Publish("system", new SystemControlNotificationData()
            {
                SenderDnsHostName = dnsHostName!,
                SenderProcessId = processId,

                ControlCode = SystemControlCode.DatabaseChanged,
            }, "control");
        }

        ///<inheritdoc/>
        public void TerminateHostService(String hostName, Int32 pid)
        {
            // Targets one process: the receiver shuts down if the host name matches exactly and
            // either the process id matches or all its component type bits are set in
            // ComponentType.
            messageBus.Publish("system", new SystemControlNotificationData()
            {
                SenderDnsHostName = dnsHostName!,
                SenderProcessId = processId,

                ControlCode = SystemControlCode.Terminate,
                DnsHostName = hostName,
                ProcessId = pid,
            }, "control");
        }

        ///<inheritdoc/>
        public void TerminateHostComponentServices(String hostName, Int32 componentType)
        {
            messageBus.Publish("system", new SystemControlNotificationData()
            {
                SenderDnsHostName = dnsHostName!,
                SenderProcessId = processId,

                ControlCode = SystemControlCode.Terminate,
                DnsHostName = hostName,
                ComponentType = componentType,
            }, "control");
        }

        ///<inheritdoc/>
        public void TerminateComponentServices(Int32 componentType)
        {
            // With no DnsHostName given, any receiver on any host whose component type bits are
            // all set in componentType shuts down.
            messageBus.Publish("system", new SystemControlNotificationData()
            {
                SenderDnsHostName = dnsHostName!,
                SenderProcessId = processId,

                ControlCode = SystemControlCode.Terminate,
                ComponentType = componentType,
            }, "control");
        }

        ///<inheritdoc/>
        protected override void Load()
        {
            base.Load();

            consumerId = messageBus.Subscribe<SystemControlNotificationData>("system", onProcessControlNotification, false, true, new[] { "control" });

            dnsHostName = environment!.DnsHostName;
            processId = environment.ProcessId;
        }

        ///<inheritdoc/>
        protected override void Exit()
        {
            // Removes the subscription with the id and routing key from Load before base.Exit
            // runs.
            messageBus.Unsubscribe(consumerId, "system", new[] { "control" });

            base.Exit();
        }

        void onProcessControlNotification(SystemControlNotificationData notificationMessage)
        {
            // Messages this process sent itself are dropped, so it never shuts itself down or runs
            // its own database callback because of its own messages. This host name test ignores
            // case.
            if (notificationMessage.SenderDnsHostName.Equals(dnsHostName, StringComparison.OrdinalIgnoreCase)
             && notificationMessage.SenderProcessId == processId)
                return;

            switch (notificationMessage.ControlCode)
            {
                case SystemControlCode.Terminate:
                    // A host-targeted request needs an exact, case-sensitive host match plus
                    // either the same process id or matching component bits. A request without a
                    // host needs only the component bits. Example: with componentType 6, a
                    // ComponentType of 7 matches (7 & 6 = 6) but 2 does not (2 & 6 = 2).
                    if ((!String.IsNullOrEmpty(notificationMessage.DnsHostName) &&
                          notificationMessage.DnsHostName.Equals(environment!.DnsHostName) &&
                          ((notificationMessage.ProcessId == processId) || ((notificationMessage.ComponentType & componentType) == componentType))) ||
                        (String.IsNullOrEmpty(notificationMessage.DnsHostName) && ((notificationMessage.ComponentType & componentType) == componentType)))
                    {
                        program!.InitiateShutdown();
                    }
                    break;

                case SystemControlCode.DatabaseChanged:
                    if (onDatabaseChanged is not null)
                        onDatabaseChanged(ServiceManager);

                    break;
            }
        }
        #endregion Methods
    }
}
