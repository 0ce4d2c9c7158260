/*
 * String task type ids for task pipelines; the root id is the plain id with a .root suffix.
 */
namespace welvanix.core.framework.constants.tasks
{
    public static class TaskPipelineIds
    {
        public const string RootTaskTypeId = "welvanix.taskPipeline.root";
        public const string TaskTypeId = "welvanix.taskPipeline";
    }
}
