/*
 * Reports this process's health for one component type by publishing a notification under the
 * "system" topic with the "health" tag. Each report adds the current UTC time, uptime, CPU and
 * memory use, host, version, process and session-manager ids and the current run level to the
 * caller's severity and message. The latest severity, message and merged details are kept under
 * one lock. An interval handler registered in Load republishes them until Deactivate removes it,
 * and Load, Run and Exit each send an Ok report with their own language string.
 */
using welvanix.core.framework.constants.system;
using Newtonsoft.Json;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.system;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.attributes;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.services.system
{
    public sealed class SystemHealthClientService : Service, IServicePostRequisites, ISystemHealthClient
    {
        /// <summary>
        /// Guards the last-state fields and lastDetails; because C# locks are re-entrant,
        /// updateComponentHealth can call SetComponentHealth while already holding it.
        /// </summary>
        private readonly object access = new object();

        private readonly int componentType;
        /// <summary>
        /// Details merge by key, and later values overwrite earlier ones; no code here removes a
        /// key, so each report carries every key set so far.
        /// </summary>
        private readonly Dictionary<int, object> lastDetails = new Dictionary<int, object>();
        private string dnsHostName;

        private DateTime lastNotifyTime = DateTime.MinValue;
        /// <summary>
        /// -1 means no report has been made yet; updateComponentHealth republishes only once this
        /// holds zero or more.
        /// </summary>
        private int lastSeverity = -1;
        private LanguageStringData lastMessage;

        private int intervalHandle;

        [InjectedService(RunLevel.Load)] private IEnvironment environment;

        [InjectedService(RunLevel.Load)] private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)] private IIntervalElapsed intervalElapsed;

        [InjectedService(RunLevel.Load)] private IProcessResourceInformation processResourceInformation;

        [InjectedService(RunLevel.Load)] private IMessageBus messageBus;

        [InjectedService(RunLevel.Load)] private IBuildInformation buildInformation;
        private string version;

        public SystemHealthClientService(int componentType)
        {
            this.componentType = componentType;
        }

        public void SetComponentHealth(int severity, LanguageStringData message, Dictionary<int, object> details)
        {
            lock (access)
            {
                lastNotifyTime = currentTime.GetCurrentUtcTime();
                lastSeverity = severity;
                lastMessage = message;

                // Skipped when the caller passes lastDetails itself, as updateComponentHealth
                // does: merging the dictionary into itself changes nothing and would modify it
                // while it is being enumerated.
                if (details != null && !ReferenceEquals(details, lastDetails))
                {
                    foreach (var entry in details)
                    {
                        lastDetails[entry.Key] = entry.Value;
                    }
                }

                // The message holds a reference to lastDetails itself rather than a copy made
                // here.
                var healthMessage = new MicroServiceHealthNotificationData
                {
                    TimeStamp = lastNotifyTime,
                    ComponentType = componentType,
                    ProcessRunTime = currentTime.GetProcessUpTime(),
                    ProcessCpuUsage = processResourceInformation.ProcessCpuUsage,
                    ProcessMemoryBytes = processResourceInformation.ProcessMemory,
                    HostName = dnsHostName,
                    Version = version,
                    ProcessId = environment.ProcessId,
                    SessionManagerId = ServiceManager.InstanceId,
                    RunLevel = (int)ServiceManager.CurrentRunLevel,
                    Severity = severity,
                    Message = message,
                    Details = lastDetails
                };

                if (Diagnostic.IsDiagnosticEnabled)
                {
                    LogDiagnostic("Sending service health message: " + JsonConvert.SerializeObject(healthMessage));
                }

                messageBus.Publish("system", healthMessage, "health");
            }
        }

        /// <summary>
        /// Passes an empty dictionary, so the merge changes nothing and the accumulated details are
        /// published as they stand.
        /// </summary>
        public void SetComponentHealthMessage(int severity, LanguageStringData message)
        {
            SetComponentHealth(severity, message, new Dictionary<int, object>());
        }

        /// <summary>
        /// Merges only and publishes nothing; the new entries go out with the next report, such as
        /// the next interval republish. details must not be null, since it is enumerated directly.
        /// </summary>
        public void SetComponentHealthDetails(Dictionary<int, object> details)
        {
            lock (access)
            {
                foreach (var entry in details)
                {
                    lastDetails[entry.Key] = entry.Value;
                }
            }
        }

        /// <summary>
        /// IProgram is a post-requisite only for the Run level; every other level gets null.
        /// </summary>
        public IEnumerable<Type> GetPostRequisiteServiceTypes(RunLevel runLevel)
        {
            return runLevel == RunLevel.Run ? new[] { typeof(IProgram) } : null;
        }

        protected override void Load()
        {
            base.Load();

            SetComponentHealth(HealthStates.Ok, 10300.ToLanguageString(), null);

            intervalHandle = intervalElapsed.RegisterIntervalElapsedHandler(5, updateComponentHealth);

            // Host name and version are read after the first report has been sent, so the Load
            // report carries them unset.
            dnsHostName = environment.DnsHostName;

            version = buildInformation.GetExecutingAssemblyProductVersion();
        }

        protected override void Run()
        {
            LogInfo(ServiceManager.Name + " running");

            base.Run();

            SetComponentHealth(HealthStates.Ok, 10301.ToLanguageString(), null);
        }

        /// <summary>
        /// Removing the interval handler stops periodic republishing; Exit still sends one final
        /// report directly.
        /// </summary>
        protected override void Deactivate()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandle);
            base.Deactivate();
        }

        protected override void Exit()
        {
            LogInfo(ServiceManager.Name + " stopped");

            SetComponentHealth(HealthStates.Ok, 10302.ToLanguageString(), null);

            base.Exit();
        }

        /// <summary>
        /// On each interval, republishes the stored state with a fresh timestamp and fresh process
        /// metrics; the time arguments are unused.
        /// </summary>
        private void updateComponentHealth(DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            lock (access)
            {
                if (lastSeverity > -1)
                {
                    SetComponentHealth(lastSeverity, lastMessage, lastDetails);
                }
            }
        }
    }
}
