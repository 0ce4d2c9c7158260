/*
 * Request and response shape for a scheduled script run. ScriptController maps Id to the task's
 * ContextId and fills a missing Schedule with a start at the current time.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.tasks;
using System;

namespace welvanix.suite.webApi.data
{
    [PocoClass]
    public sealed class ScheduledScriptExecutionData
    {
        public Guid Id { get; set; }
        public ScriptExecutionData ScriptExecution { get; set; }
        public TaskScheduleData Schedule { get; set; }
        public bool DeleteScriptAfterExecution { get; set; }
        public int SiteId { get; set; }
    }
}
