/*
 * Feature contract for time values: the process start time, the process up time, and the current
 * time in UTC or local form.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    [SuppressTracing]
    public interface ICurrentTime : IFeature
    {
        DateTime GetProcessStartUtcTime();
        TimeSpan GetProcessUpTime();
        DateTime GetCurrentUtcTime();
        DateTime GetCurrentLocalTime();
    }
}
