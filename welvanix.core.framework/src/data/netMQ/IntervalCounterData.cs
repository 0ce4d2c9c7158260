/*
 * Counts published, delivered, consumed, notified and processed messages for one time interval, as
 * public mutable fields.
 */
using System;

namespace welvanix.core.framework.data.netMQ
{
	public sealed class IntervalCounterData
	{
		public DateTime intervalStart;

		public TimeSpan intervalLength;

		public long published;

		public long delivered;

		public long consumed;

		public long notified;

		public long processed;
	}
}
