/*
 * Keeps a Statistic per scope name and a timer that moves every scope to a new interval at each
 * whole second. Scopes are paths separated by '/': an event for a/b is counted in the root scope
 * "", in a and in a/b, and only when all three have been created. StartTimer must be called once
 * to open the first interval; before that increments are ignored, and afterwards the timer
 * reschedules itself.
 */
namespace welvanix.core.framework.services.netMQ.broker.statistics
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Timer = System.Timers.Timer;

    public sealed class NetMQStatistics : IDisposable
    {
        #region Variables
        readonly int                                   intervalCount;
        readonly TimeSpan                              intervalLength;
        /// <summary>
        /// Scope names are matched case-insensitively.
        /// </summary>
        readonly ConcurrentDictionary<string, Statistic> scopeStatistics = new ConcurrentDictionary<string, Statistic>(StringComparer.OrdinalIgnoreCase);
        readonly Timer                                 timer             = new Timer();
        #endregion

        #region Constructors
        public NetMQStatistics(int intervalCount, TimeSpan intervalLength)
        {
            this.intervalCount  = intervalCount;
            this.intervalLength = intervalLength;
            this.timer.Elapsed += onNextInterval;
            // One-shot; each handler run restarts it with a freshly computed interval, which keeps
            // ticks aligned to second boundaries instead of drifting.
            this.timer.AutoReset = false;
        }
        #endregion

        #region Methods
        public void StartTimer() => onNextInterval(null, null);

        public void CreateScope(string scope)
        {
            // Keeps an existing scope, so creating it twice does not reset its counters.
            scopeStatistics.GetOrAdd(scope, s => new Statistic(intervalLength, intervalCount));
        }

        public void DeleteScope(string scope)
        {
            scopeStatistics.TryRemove(scope, out Statistic _);
        }

        private void onNextInterval(object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Truncated to the whole UTC second.
            DateTime intervalStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            foreach (Statistic statistic in scopeStatistics.Values.ToArray())
            {
                statistic.NextInterval(intervalStart);
            }

            // Example: at millisecond 250 the next tick is due in 750 ms, at the next second
            // boundary.
            this.timer.Interval = 1000 - System.DateTime.Now.Millisecond;
            this.timer.Start();
        }

        public void NextPublished(string scope) => nextAction(scope, statistic => statistic?.NextPublished());
        public void NextDelivered(string scope) => nextAction(scope, statistic => statistic?.NextDelivered());
        public void NextConsumed(string scope) => nextAction(scope, statistic => statistic?.NextConsumed());
        public void NextNotified(string scope) => nextAction(scope, statistic => statistic?.NextNotified());
        public void NextProcessed(string scope) => nextAction(scope, statistic => statistic?.NextProcessed());

        public void Dispose()
        {
            this.timer?.Dispose();
        }

        public Statistic GetStatistic(string scope)
        {
            return getScopeStatistic(scope);
        }

        private void nextAction(string scope, Action<Statistic> action)
        {
            // scope must not be null, since Split is called on it directly.
            string[]          scopeArray    = scope.Split('/');
            string            currentScope  = String.Empty;
            List<Statistic>   statistics    = new List<Statistic>(scopeArray.Length + 1) { getScopeStatistic(currentScope) };
            foreach (string level in scopeArray)
            {
                currentScope += (currentScope.Length > 0 ? "/" : String.Empty) + level;
                statistics.Add(getScopeStatistic(currentScope));
            }

            // Nothing is counted unless every level exists, so a missing parent scope silences all
            // its children.
            if (statistics.All(statistic => statistic != null) == true)
            {
                foreach (Statistic statistic in statistics)
                {
                    action(statistic);
                }
            }
        }

        private Statistic getScopeStatistic(string scope)
        {
            scopeStatistics.TryGetValue(scope, out Statistic scopeStatistic);
            return scopeStatistic;
        }
        #endregion
    }
}
