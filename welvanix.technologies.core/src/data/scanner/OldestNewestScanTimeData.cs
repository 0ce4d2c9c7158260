/*
 * Holds a pair of times: the oldest and the newest scan time.
 */
using welvanix.core.framework.attributes;
using System;

namespace welvanix.technologies.core.data.scanner
{
    [PocoClass]
    public class OldestNewestScanTimeData
    {
        public DateTime OldestScanTime { get; set; }
        public DateTime NewestScanTime { get; set; }
    }
}
