/*
 * Plain data holder that pairs untyped tool start parameters with a task schedule.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.tasks;
using System;

namespace welvanix.suite.webApi.data
{
    [PocoClass]
    public sealed class ToolStartConfigurationData
    {
        public Object Parameters { get; set; }
        public TaskScheduleData Schedule { get; set; }
    }
}
