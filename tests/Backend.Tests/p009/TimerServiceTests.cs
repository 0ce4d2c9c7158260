/*
 * Drives TimerService with ticks supplied by hand and checks when its minute and hour events fire.
 * An IIntervalElapsed service captures the tick handler that the timer registers while the
 * services run up. The test then calls that handler directly with chosen previous and current
 * times, and records which registered events fire.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.timer;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services;
using welvanix.core.framework.services.threads;
using welvanix.core.framework.services.timer;
using Xunit;

namespace Backend.Tests.p009
{
    public class TimerServiceTests
    {
        /// <summary>
        /// Keeps the one handler registered with it, so the test can call Tick itself; it always
        /// returns handler id 1, and unregistering does nothing.
        /// </summary>
        private sealed class ManualIntervalElapsed : Service, IIntervalElapsed
        {
            public Action<DateTime, DateTime> Tick;
            public int RegisterIntervalElapsedHandler(int intervalSeconds, Action<DateTime, DateTime> intervalElapsedHandler) { Tick = intervalElapsedHandler; return 1; }
            public void UnregisterIntervalElapsedHandler(int handlerId) { }
        }

        [Fact]
        public void MinuteAndHourHandlersRunOnceWhenATickCrossesTheBoundaryAfterTheFullSecond()
        {
            var intervalElapsed = new ManualIntervalElapsed();
            var timer = new TimerService(false);
            var serviceManager = new ServiceManager(new ThreadChainService(), new ThreadCreatorService(), new ThreadPoolService(), intervalElapsed, timer);
            // The services must reach Run before Tick is set and before the event handlers are
            // registered below.
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            var fired = new List<string>();
            timer.RegisterTimerEventHandler(TimerEvent.MinuteChanged, _ => fired.Add("minute"));
            timer.RegisterTimerEventHandler(TimerEvent.HourChanged, _ => fired.Add("hour"));

            // The first tick has no previous one; the next crosses 10:00 at 10:00:01.
            intervalElapsed.Tick(DateTime.MinValue, new DateTime(2024, 5, 6, 9, 59, 59, 500));
            // From 9:59:59.500 to 10:00:01.020 the tick crosses both a minute and an hour
            // boundary, so both events are due.
            intervalElapsed.Tick(new DateTime(2024, 5, 6, 9, 59, 59, 500), new DateTime(2024, 5, 6, 10, 0, 1, 20));
            // This tick stays inside 10:00, so neither event fires again; fired must hold exactly
            // one entry for each.
            intervalElapsed.Tick(new DateTime(2024, 5, 6, 10, 0, 1, 20), new DateTime(2024, 5, 6, 10, 0, 2, 20));

            // The minute event is raised before the hour event within a single tick.
            Assert.Equal(new[] { "minute", "hour" }, fired);
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}
