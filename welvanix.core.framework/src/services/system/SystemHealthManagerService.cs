/*
 * Collects the health notifications published under the "system" topic with the "health" tag and
 * turns them into one system health summary. Messages are filed by component type and by a process
 * key built from the session-manager id and process id, and each process keeps its newest ten in
 * timestamp order. All of this lives in systemMessages and is touched only under a lock on it.
 * GetSystemHealth rates each process, each component and the whole system against per-tier minimum
 * counts of active micro services. A five-unit interval check broadcasts
 * "welvanix.systemHealth.changed" when the overall state moves, and a thirty-unit cleanup drops
 * processes that have been silent for two minutes.
 */
using welvanix.core.framework.constants.system;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.system;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.system
{
    public sealed class SystemHealthManagerService : Service, ISystemHealthManager
    {
        /// <summary>
        /// Maps component type to process key (see getKey) to that process's retained messages,
        /// oldest first. The outer dictionary also serves as the lock for all of it.
        /// </summary>
        private readonly Dictionary<int, Dictionary<long, List<MicroServiceHealthNotificationData>>> systemMessages =
            new Dictionary<int, Dictionary<long, List<MicroServiceHealthNotificationData>>>();

        /// <summary>
        /// Maps each health-state tier to component type and then to the minimum number of active
        /// micro services that tier needs; a 0 entry leaves the type out of that tier's
        /// system-level check. The listed types are single bits, so GetSystemHealth can OR them
        /// into masks. The calculations try the tiers in enumeration order and stop at the first
        /// tier that is met.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, int>> minActiveComponentServiceCount = new Dictionary<int, Dictionary<int, int>>
        {
            {
                HealthStates.Ok, new Dictionary<int, int>
                {
                    { 1, 1 },
                    { 2, 1 },
                    { 4, 1 },
                    { 16, 1 },
                    { 32, 1 },
                    { 8, 1 },
                    { 256, 1 },
                    { 64, 1 },
                    { 128, 1 },
                    { 512, 1 },
                }
            },
            {
                HealthStates.Warning, new Dictionary<int, int>
                {
                    { 1, 1 },
                    { 2, 1 },
                    { 4, 1 },
                    { 16, 0 },
                    { 32, 1 },
                    { 8, 1 },
                    { 256, 0 },
                    { 64, 0 },
                    { 128, 0 },
                    { 512, 0 },
                }
            },
            {
                3, new Dictionary<int, int>
                {
                    { 1, 1 },
                    { 2, 1 },
                    { 4, 1 },
                    { 16, 0 },
                    { 32, 1 },
                    { 8, 1 },
                    { 256, 0 },
                    { 64, 0 },
                    { 128, 0 },
                    { 512, 0 },
                }
            },
        };

        private SystemHealthData lastSystemHealth;
        private bool healthSent;
        private int cleanupIntervalHandle;
        private int checkIntervalHandle;

        private int intervalProcessedMessageCount;

        [InjectedService(RunLevel.Load)] private IIntervalElapsed intervalElapsed;

        [InjectedService(RunLevel.Load)] private IMessageBus messageBus;

        [InjectedService(RunLevel.Load)] private IRpcFeatureRegistration rpcFeatureRegistration;

        [InjectedService(RunLevel.Load)] private INotification notification;
        private int consumerId;

        /// <summary>
        /// Adds or overwrites the minimums for the Ok and Warning tiers only. The tier keyed 3 gets
        /// no entry for a new type, which calculateComponentHealthState treats as 0 and
        /// calculateSystemHealthState skips. Unlike the message store, this table is not locked.
        /// </summary>
        public void RegisterComponentType(int componentType, int okMinMicroServiceCount, int warningMinMicroServiceCount)
        {
            minActiveComponentServiceCount[HealthStates.Ok][componentType] = okMinMicroServiceCount;
            minActiveComponentServiceCount[HealthStates.Warning][componentType] = warningMinMicroServiceCount;
        }

        public SystemHealthData GetSystemHealth()
        {
            var componentStates = new Dictionary<int, List<MicroServiceHealthData>>();

            lock (systemMessages)
            {
                foreach (var component in systemMessages)
                {
                    var microServiceGroup = new List<MicroServiceHealthData>();
                    foreach (var process in component.Value)
                    {
                        // A process is rated by the lowest severity among its retained messages.
                        var minSeverity = process.Value.Select(msg => msg.Severity).Min();
                        var lastMessage = process.Value.Last();

                        // A process whose newest message is still below the Run level cannot rate
                        // Ok and is forced to Error.
                        if (lastMessage.RunLevel < (int)RunLevel.Run && minSeverity == HealthStates.Ok)
                        {
                            minSeverity = HealthStates.Error;
                        }

                        microServiceGroup.Add(new MicroServiceHealthData
                        {
                            ComponentType = component.Key,
                            ServiceHealthState = minSeverity,
                            HostName = lastMessage.HostName,
                            Version = lastMessage.Version,
                            ProcessId = lastMessage.ProcessId,
                            ProcessRunTimeSeconds = Convert.ToInt32(Math.Round(lastMessage.ProcessRunTime.TotalSeconds, 0)),
                            ProcessCpuUsage = lastMessage.ProcessCpuUsage,
                            ProcessMemoryBytes = lastMessage.ProcessMemoryBytes,
                            Message = lastMessage.Message,
                            Details = lastMessage.Details
                        });
                    }

                    // Longest-running processes first.
                    microServiceGroup.Sort((s1, s2) => s2.ProcessRunTimeSeconds.CompareTo(s1.ProcessRunTimeSeconds));

                    componentStates.Add(component.Key, microServiceGroup);
                }
            }

            var components = new List<ComponentHealthData>();
            foreach (var component in componentStates)
            {
                // Only processes rated above Error count as active; their states feed both the
                // component rating and ActiveMicroServiceCount.
                var serviceHealthStates = component.Value.Where(msh => msh.ServiceHealthState > HealthStates.Error).Select(msh => msh.ServiceHealthState).ToArray();

                components.Add(new ComponentHealthData
                {
                    ComponentType = component.Key,
                    ComponentHealthState = calculateComponentHealthState(component.Key, serviceHealthStates),
                    ActiveMicroServiceCount = serviceHealthStates.Length,
                    MicroServices = component.Value.ToArray()
                });
            }

            // Every type in the Ok tier appears in the result, so a type that never reported shows
            // as Error with no micro services. This also keeps the list non-empty for the Min in
            // calculateSystemHealthState.
            foreach (var componentType in minActiveComponentServiceCount[HealthStates.Ok].Keys)
            {
                addMissingComponentState(components, componentType);
            }

            components.Sort((c1, c2) => c1.ComponentType.CompareTo(c2.ComponentType));

            // The masks OR component types together: types 1 and 4 at Warning or better give
            // ActiveComponentTypes 5, and ErrorComponentTypes collects the types at exactly Error.
            return new SystemHealthData
            {
                SystemHealthState = calculateSystemHealthState(components),
                ActiveComponentTypes = components.Where(c => c.ComponentHealthState >= HealthStates.Warning).Aggregate(0, (r, c) => r | c.ComponentType),
                ErrorComponentTypes = components.Where(c => c.ComponentHealthState == HealthStates.Error).Aggregate(0, (r, c) => r | c.ComponentType),
                Components = components.ToArray()
            };
        }

        private void addMissingComponentState(List<ComponentHealthData> components, int componentType)
        {
            if (!components.Any(c => c.ComponentType == componentType))
            {
                components.Add(new ComponentHealthData
                {
                    ComponentType = componentType,
                    ComponentHealthState = HealthStates.Error,
                    ActiveMicroServiceCount = 0,
                    MicroServices = new MicroServiceHealthData[] { }
                });
            }
        }

        /// <summary>
        /// A tier is reached when every type with a non-zero minimum exists and has at least that
        /// many active micro services; the first such tier above Error is returned. Example: if
        /// type 16 has 0 active, the Ok tier fails on 16, but the Warning tier does not require 16,
        /// so if the others meet their minimums the result is Warning. If no tier is reached, the
        /// worst component state is returned.
        /// </summary>
        private int calculateSystemHealthState(List<ComponentHealthData> components)
        {
            foreach (var healthStateComponent in minActiveComponentServiceCount)
            {
                // Stays -1 if the tier fails or has no non-zero minimums, and the check below
                // rejects it.
                int healthState = -1;
                foreach (var componentStates in healthStateComponent.Value)
                {
                    if (componentStates.Value != 0)
                    {
                        var component = components.FirstOrDefault(c => c.ComponentType == componentStates.Key);

                        if ((null == component) || (component.ActiveMicroServiceCount < componentStates.Value))
                        {
                            healthState = -1;
                            break;
                        }

                        healthState = healthStateComponent.Key;
                    }
                }

                if (healthState > HealthStates.Error)
                {
                    return healthState;
                }
            }

            return components.Select(c => c.ComponentHealthState).Min();
        }

        /// <summary>
        /// For the first tier whose minimum the active count meets, returns the lower of that tier
        /// and the best active state; a type missing from a tier needs 0. Example: with minimums of
        /// 2 for Ok and 1 for Warning and one active service at Ok, the Ok tier fails and Warning
        /// matches, giving Min(Warning, Ok). With no active services at all, the result is Error.
        /// </summary>
        private int calculateComponentHealthState(int componentType, int[] activeMicroServiceHealthStates)
        {
            foreach (var item in minActiveComponentServiceCount)
            {
                if (!item.Value.TryGetValue(componentType, out var minActiveServiceCount))
                {
                    minActiveServiceCount = 0;
                }

                if ((activeMicroServiceHealthStates.Length > 0) && (activeMicroServiceHealthStates.Length >= minActiveServiceCount))
                {
                    return Math.Min(item.Key, activeMicroServiceHealthStates.Max());
                }
            }

            return HealthStates.Error;
        }

        protected override void Load()
        {
            base.Load();

            // Receives only messages tagged "health" under the "system" topic; Exit unsubscribes
            // with the same topic and tags.
            consumerId = messageBus.Subscribe<MicroServiceHealthNotificationData>("system", onProcessHealthNotification, false, true, new[] { "health" });

            // Cleanup runs every 30 interval units and the state check every 5.
            cleanupIntervalHandle = intervalElapsed.RegisterIntervalElapsedHandler(30, removeOldProcessMessages);
            checkIntervalHandle = intervalElapsed.RegisterIntervalElapsedHandler(5, checkStateChange);

            // The RPC feature factory hands out this instance.
            rpcFeatureRegistration.RegisterRpcFeature("welvanix.services.healthManager", () => this);
        }

        protected override void Exit()
        {
            messageBus.Unsubscribe(consumerId, "system", new[] { "health" });

            intervalElapsed.UnregisterIntervalElapsedHandler(checkIntervalHandle);
            intervalElapsed.UnregisterIntervalElapsedHandler(cleanupIntervalHandle);

            base.Exit();
        }

        private void onProcessHealthNotification(MicroServiceHealthNotificationData notificationMessage)
        {
            if (notificationMessage == null)
            {
                return;
            }

            try
            {
                lock (systemMessages)
                {
                    if (Diagnostic.IsDiagnosticEnabled)
                    {
                        LogDiagnostic("Processing service health message: " + JsonConvert.SerializeObject(notificationMessage));
                    }

                    if (!systemMessages.TryGetValue(notificationMessage.ComponentType, out var componentMessages))
                    {
                        componentMessages = new Dictionary<long, List<MicroServiceHealthNotificationData>>();
                        systemMessages.Add(notificationMessage.ComponentType, componentMessages);
                    }

                    var processKey = getKey(notificationMessage);

                    if (!componentMessages.TryGetValue(processKey, out var processMessages))
                    {
                        processMessages = new List<MicroServiceHealthNotificationData>();
                        componentMessages.Add(processKey, processMessages);
                    }

                    processMessages.Add(notificationMessage);
                    // Sorting after each append keeps the list in timestamp order even when
                    // messages arrive out of order, so Last() elsewhere returns the newest.
                    processMessages.Sort((m1, m2) => m1.TimeStamp.CompareTo(m2.TimeStamp));

                    // Keeps the newest ten: with 12 messages, the first 2 are removed.
                    if (processMessages.Count > 10)
                    {
                        processMessages.RemoveRange(0, processMessages.Count - 10);
                    }

                    var finishedProcesses = new List<KeyValuePair<long, List<MicroServiceHealthNotificationData>>>();
                    foreach (var process in componentMessages)
                    {
                        // A process that has passed the run level (a shut-down stage) is counted
                        // as finished; all of them are removed except that, while the incoming
                        // message is below the run level, the newest is kept.
                        if (process.Value.Any(msg => msg.RunLevel > (int)RunLevel.Run))
                        {
                            finishedProcesses.Add(process);
                        }
                    }

                    // Ordered by each process's newest message, oldest first, so the loop below
                    // drops the oldest and any process that is kept is the most recent.
                    finishedProcesses.Sort((c1, c2) => c1.Value.Last().TimeStamp.CompareTo(c2.Value.Last().TimeStamp));

                    // Example: with 3 finished processes and an incoming message below Run,
                    // removeCount is 2 and the newest is kept. If the incoming message is at or
                    // above Run, all 3 go, and the sender's own process can be among them.
                    var removeCount = finishedProcesses.Count - (notificationMessage.RunLevel < (int)RunLevel.Run ? 1 : 0);
                    for (var i = 0; i < removeCount; i++)
                    {
                        componentMessages.Remove(finishedProcesses[i].Key);
                    }

                    // Tells checkStateChange that something has arrived since its last run.
                    intervalProcessedMessageCount++;

                    // Runs the check at once, instead of waiting for the interval, when no summary
                    // exists yet or when the system state differs from this message's severity;
                    // checkStateChange ignores the time arguments.
                    if ((lastSystemHealth == null) || (lastSystemHealth.SystemHealthState != notificationMessage.Severity))
                    {
                        checkStateChange(DateTime.MinValue, DateTime.MinValue);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and not rethrown to the bus callback.
                LogError($"Error while processing system health message: {e}");
            }
        }

        /// <summary>
        /// Puts the session-manager id in the upper 32 bits and the process id in the lower 32; the
        /// uint cast keeps a negative id from sign-extending over the upper half. Example: ids 1
        /// and 5 give 4294967301.
        /// </summary>
        private long getKey(MicroServiceHealthNotificationData notify)
        {
            return ((long)notify.SessionManagerId << 32) | (uint)notify.ProcessId;
        }

        /// <summary>
        /// Drops processes whose newest message is more than two minutes older than the current
        /// interval time. Emptied component entries stay, and GetSystemHealth then reports them as
        /// Error with no micro services.
        /// </summary>
        private void removeOldProcessMessages(DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            var lastProcessMessageTimeStamp = currentIntervalTime.Subtract(TimeSpan.FromMinutes(2));

            lock (systemMessages)
            {
                foreach (var component in systemMessages.Values)
                {
                    // ToArray takes a snapshot, so entries can be removed from the dictionary
                    // inside the loop.
                    foreach (var process in component.ToArray())
                    {
                        var processFinished = process.Value.LastOrDefault();
                        if ((processFinished != null) && (processFinished.TimeStamp < lastProcessMessageTimeStamp))
                        {
                            component.Remove(process.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless messages have arrived since the last run. The first summary is only
        /// stored; later ones are broadcast when the state changes. The first time a broadcast is
        /// possible it happens even if the state is unchanged, because healthSent is still false.
        /// </summary>
        private void checkStateChange(DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            lock (systemMessages)
            {
                if (intervalProcessedMessageCount == 0)
                {
                    return;
                }

                var currentSystemHealth = GetSystemHealth();

                if (lastSystemHealth != null)
                {
                    if ((currentSystemHealth.SystemHealthState != lastSystemHealth.SystemHealthState) ||
                        (!healthSent))
                    {
                        notification.BroadcastNotify("welvanix.systemHealth.changed", currentSystemHealth.SystemHealthState);

                        healthSent = true;

                        LogDebug("##################################################" + Environment.NewLine +
                            "# System health state changed: " + getHealthStateName(lastSystemHealth.SystemHealthState) + " --> " + getHealthStateName(currentSystemHealth.SystemHealthState) + Environment.NewLine +
                                 (currentSystemHealth.SystemHealthState != HealthStates.Ok ? "# ------------------------------------------------" + Environment.NewLine +
                            "# Details:" + Environment.NewLine +
                            "# " + string.Join(Environment.NewLine + "# ", JsonConvert.SerializeObject(currentSystemHealth, Formatting.Indented).Split(new[] { Environment.NewLine }, StringSplitOptions.None)) + Environment.NewLine : string.Empty) +
                            "##################################################");

                        // When the state is Error and diagnostics are on, the whole retained
                        // message store is dumped as well.
                        if (Diagnostic.IsDiagnosticEnabled && currentSystemHealth.SystemHealthState == HealthStates.Error)
                        {
                            LogDiagnostic("System Health state is ERROR" + Environment.NewLine + JsonConvert.SerializeObject(systemMessages, Formatting.Indented));
                        }
                    }
                }

                // The summary is stored and the counter reset even when nothing was broadcast.
                lastSystemHealth = currentSystemHealth;
                intervalProcessedMessageCount = 0;
            }
        }

        /// <summary>
        /// Any value other than the three named states gives UNKNOWN.
        /// </summary>
        private string getHealthStateName(int healthState)
        {
            switch (healthState)
            {
                case HealthStates.Error: return "ERROR";
                case HealthStates.Warning: return "WARNING";
                case HealthStates.Ok: return "OK";
            }

            return "UNKNOWN";
        }
    }
}
