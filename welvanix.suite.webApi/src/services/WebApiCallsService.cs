/*
 * Tracks web API calls for health reporting. StartCall stamps a new call id with the current UTC
 * time, and EndCall removes it and adds its duration to running totals. A periodic handler
 * registered in Load turns the totals into health details, keeping the previous totals so it can
 * also report deltas for each interval.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services;

namespace welvanix.suite.webApi.services
{
    public sealed class WebApiCallsService : Service, welvanix.suite.webApi.interfaces.IWebApiCalls
    {
        /// <summary>
        /// Start times of calls that have begun but not yet ended, keyed by call id.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> callStartTimes = new ConcurrentDictionary<int, DateTime>();
        private int intervalHandlerId;

        private long totalExecutedCallCount;
        private long lastTotalExecutedCallCount;

        private long totalCallDuration;
        private long lastTotalCallDuration;

        /// <summary>
        /// StartCall increments this and EndCall decrements it only when it finds the id, so it
        /// counts calls still in progress.
        /// </summary>
        private long startedCallCount;
        /// <summary>
        /// Interlocked.Increment wraps past int.MaxValue to negative ids.
        /// </summary>
        private int nextCallId;

        [InjectedService(runLevel: RunLevel.Load)]
        private ICurrentTime currentTime;

        [InjectedService(runLevel: RunLevel.Load)]
        private IIntervalElapsed intervalElapsed;

        [InjectedService(runLevel: RunLevel.Load)]
        private ISystemHealthClient systemHealthClient;

        public int StartCall()
        {
            Interlocked.Increment(ref startedCallCount);
            int callId = Interlocked.Increment(ref nextCallId);
            callStartTimes[callId] = currentTime.GetCurrentUtcTime();
            return callId;
        }

        public void EndCall(int callId)
        {
            // An unknown or already ended id is not found and changes nothing, so a repeated
            // EndCall is not counted twice.
            if (callStartTimes.TryRemove(callId, out DateTime startTime))
            {
                TimeSpan duration = currentTime.GetCurrentUtcTime().Subtract(startTime);
                Interlocked.Increment(ref totalExecutedCallCount);
                Interlocked.Decrement(ref startedCallCount);
                Interlocked.Add(ref totalCallDuration, duration.Ticks);
            }
        }

        protected override void Load()
        {
            base.Load();
            // Registered after base.Load, and unregistered in Exit before base.Exit.
            intervalHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(5, updateCounter);
        }

        protected override void Exit()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandlerId);
            base.Exit();
        }

        private void updateCounter(DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            long totalExecutedCallCount = Interlocked.Read(ref this.totalExecutedCallCount);
            long totalCallDuration = Interlocked.Read(ref this.totalCallDuration);
            
            // These are deltas since the previous callback, and the lastTotal fields are written
            // only at the end of this method.
            long executedCallCount = totalExecutedCallCount - lastTotalExecutedCallCount;
            long callDuration = totalCallDuration - lastTotalCallDuration;
            TimeSpan intervalTime = currentIntervalTime.Subtract(lastIntervalTime);

            // Example: if 10 calls ended with 2 s of summed duration during a 5 s interval, key
            // 402 is 10, 403 is 2000, 404 is 10 / 5 = 2.0 and 405 is 100 × 2 / 5 = 40. Overlapping
            // calls can push 405 above 100, and each call is counted in full in the interval in
            // which it ends.
            systemHealthClient.SetComponentHealthDetails(new Dictionary<int, object>
            {
                { 400, totalExecutedCallCount },
                { 401, Convert.ToInt64(Math.Round(TimeSpan.FromTicks(totalCallDuration).TotalMilliseconds)) },
                { 402, executedCallCount },
                { 403, Convert.ToInt64(Math.Round(TimeSpan.FromTicks(callDuration).TotalMilliseconds)) },
                { 404, Math.Round(executedCallCount / intervalTime.TotalSeconds, digits: 1) },
                { 405, Convert.ToInt32(Math.Round((100.0 * callDuration) / intervalTime.Ticks, digits: 0)) },
                { 406, Interlocked.Read(ref startedCallCount) }
            });

            lastTotalExecutedCallCount = totalExecutedCallCount;
            lastTotalCallDuration = totalCallDuration;
        }
    }
}
