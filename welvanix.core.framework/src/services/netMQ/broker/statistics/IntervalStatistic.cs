/*
 * Holds one interval's counters for published, delivered, consumed, notified and processed
 * messages. One constructor opens a fresh zeroed interval starting at the given time; the other
 * merges several intervals into one covering their whole span. The Next methods increment a
 * counter atomically, so callers on different threads need no lock.
 */
namespace welvanix.core.framework.services.netMQ.broker.statistics
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public sealed class IntervalStatistic
    {
        #region Properties
        public data.netMQ.IntervalCounterData IntervalCounter { get; }
        #endregion

        #region Constructors
        public IntervalStatistic(DateTime intervalStart, TimeSpan intervalLength)
        {
            IntervalCounter = new data.netMQ.IntervalCounterData
            {
                intervalStart  = intervalStart,
                intervalLength = intervalLength,
                published      = 0,
                delivered      = 0,
                consumed       = 0,
                notified       = 0,
                processed      = 0
            };
        }

        public IntervalStatistic(IEnumerable<data.netMQ.IntervalCounterData> countersList)
        {
            IntervalCounter = new data.netMQ.IntervalCounterData
            {
                published      = 0,
                delivered      = 0,
                consumed       = 0,
                notified       = 0,
                processed      = 0
            };
            // MaxValue marks that nothing has been merged yet; with an empty list the start stays
            // MaxValue and the length stays zero.
            IntervalCounter.intervalStart  = DateTime.MaxValue;
            IntervalCounter.intervalLength = new TimeSpan(0);
            // Example: merging 10:00:00 for 1 s with 10:00:01 for 1 s gives start 10:00:00; the
            // end is the later of 10:00:01 and 10:00:02, so the length is 2 s. The first counter
            // alone yields its own start and length because the running end starts from 0.
            foreach (data.netMQ.IntervalCounterData counter in countersList)
            {
                IntervalCounter.published += counter.published;
                IntervalCounter.delivered += counter.delivered;
                IntervalCounter.consumed  += counter.consumed;
                IntervalCounter.notified  += counter.notified;
                IntervalCounter.processed += counter.processed;
                // The latest end is taken before the start is updated, so the length is measured
                // from the new earliest start to that end.
                long intervalEnd = Math.Max(IntervalCounter.intervalStart == DateTime.MaxValue ? 0 : IntervalCounter.intervalStart.Add(IntervalCounter.intervalLength).Ticks,
                                            counter.intervalStart.Add(counter.intervalLength).Ticks);
                IntervalCounter.intervalStart = new DateTime(Math.Min(IntervalCounter.intervalStart.Ticks, counter.intervalStart.Ticks));
                IntervalCounter.intervalLength = TimeSpan.FromTicks(intervalEnd - IntervalCounter.intervalStart.Ticks);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Interlocked on the shared counter object, so concurrent increments are not lost.
        /// </summary>
        public void NextPublished() => Interlocked.Increment(ref IntervalCounter.published);
        public void NextDelivered() => Interlocked.Increment(ref IntervalCounter.delivered);
        public void NextConsumed()  => Interlocked.Increment(ref IntervalCounter.consumed);
        public void NextNotified()  => Interlocked.Increment(ref IntervalCounter.notified);
        public void NextProcessed() => Interlocked.Increment(ref IntervalCounter.processed);
        #endregion
    }
}
