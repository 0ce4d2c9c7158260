/*
 * Scheduler workflow that binds the report task configuration to its result type.
 */
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.tasks;

public sealed class ReportCreationTaskWorkflow : TaskWorkflowBase<ReportTaskConfigurationData, ReportTaskResultData>;
