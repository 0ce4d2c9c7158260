/*
 * Keeps the most recent intervals of counters for one scope in a fixed ring of intervalCount
 * slots. NextInterval opens a new interval in the next slot, overwriting the oldest once the ring
 * is full; the Next methods increment the newest interval, and GetIntervalCounters returns the
 * kept intervals from oldest to newest. One lock guards both indices and the slots.
 */
namespace welvanix.core.framework.services.netMQ.broker.statistics
{
    using data.netMQ;
    using System;
    using System.Collections.Generic;

    public sealed class Statistic
    {
        #region Variables
        readonly int                intervalCount;
        readonly TimeSpan           intervalLength;
        readonly IntervalStatistic[] intervalStatistics;
        readonly object             access               = new object();
        /// <summary>
        /// Slot of the oldest kept interval, -1 until the first interval is opened.
        /// </summary>
        int                         lastIntervalIndex    = -1;
        /// <summary>
        /// Slot of the interval now being counted into, -1 until NextInterval first runs.
        /// </summary>
        int                         newestIntervalIndex  = -1;
        #endregion

        #region Constructors
        public Statistic(TimeSpan intervalLength, int intervalCount)
        {
            this.intervalLength = intervalLength;
            this.intervalCount  = intervalCount;
            intervalStatistics  = new IntervalStatistic[intervalCount];
        }
        #endregion

        #region Methods
        public IntervalCounterData[] GetIntervalCounters()
        {
            List<IntervalCounterData> counters = new List<IntervalCounterData>(intervalCount);
            lock (access)
            {
                int index = this.lastIntervalIndex;
                if (index >= 0)
                {
                    counters.Add(intervalStatistics[index].IntervalCounter);
                    while (index != this.newestIntervalIndex)
                    {
                        // Walks forward with wraparound. Example: with 3 slots, oldest 1 and
                        // newest 0, it returns slots 1, 2, 0.
                        index = (index + 1) % intervalCount;
                        counters.Add(intervalStatistics[index].IntervalCounter);
                    }
                }
            }
            return counters.ToArray();
        }

        public void NextInterval(DateTime intervalStart)
        {
            lock (access)
            {
                if (newestIntervalIndex < 0)
                {
                    newestIntervalIndex = lastIntervalIndex = 0;
                }
                else
                {
                    newestIntervalIndex = (newestIntervalIndex + 1) % intervalCount;
                    // The ring is full and the oldest slot is about to be reused, so the oldest
                    // mark moves on. Example with 3 slots: after four calls newest is 0 and oldest
                    // is 1.
                    if (newestIntervalIndex == lastIntervalIndex)
                    {
                        lastIntervalIndex = (lastIntervalIndex + 1) % intervalCount;
                    }
                }

                intervalStatistics[newestIntervalIndex] = new IntervalStatistic(intervalStart, intervalLength);
            }
        }

        /// <summary>
        /// Increments made before the first interval has been opened are dropped.
        /// </summary>
        public void NextPublished() { lock (access) { if (newestIntervalIndex >= 0) { intervalStatistics[newestIntervalIndex].NextPublished(); } } }
        public void NextDelivered() { lock (access) { if (newestIntervalIndex >= 0) { intervalStatistics[newestIntervalIndex].NextDelivered(); } } }
        public void NextConsumed()  { lock (access) { if (newestIntervalIndex >= 0) { intervalStatistics[newestIntervalIndex].NextConsumed();  } } }
        public void NextNotified()  { lock (access) { if (newestIntervalIndex >= 0) { intervalStatistics[newestIntervalIndex].NextNotified();  } } }
        public void NextProcessed() { lock (access) { if (newestIntervalIndex >= 0) { intervalStatistics[newestIntervalIndex].NextProcessed();  } } }
        #endregion
    }
}
