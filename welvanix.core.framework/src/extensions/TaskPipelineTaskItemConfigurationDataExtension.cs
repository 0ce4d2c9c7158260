using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.extensions
{
    public static class TaskPipelineTaskItemConfigurationDataExtension
    {
        /// <summary>
        /// Insertion ordering: each task goes just after the last of its finished-task prerequisites,
        /// found scanning from the end among the tasks already sorted, otherwise
        /// it is appended.
        /// </summary>
        public static TaskPipelineTaskItemConfigurationData[] Sort(this TaskPipelineTaskItemConfigurationData[] tasks)
        {
            var sortedTasks = new List<TaskPipelineTaskItemConfigurationData>(tasks.Length);
            foreach (var task in tasks)
            {
                var index = -1;
                var taskIds = new List<string>();
                for (var i = sortedTasks.Count - 1; i >= 0; i--)
                {
                    taskIds.Add(sortedTasks[i].TaskId);

                    // With no prerequisites this is never true, so such a task is appended.
                    if (task.FinishedTaskIds.Any(fti => taskIds.Contains(fti)))
                    {
                        index = i + 1;
                        break;
                    }
                }

                if (index < 0)
                {
                    sortedTasks.Add(task);
                    continue;
                }

                sortedTasks.Insert(index, task);
            }

            return sortedTasks.ToArray();
        }
    }
}
