using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.extensions
{
    public static class TaskPipelineTaskItemConfigurationDataExtension
    {
        /// <summary>
        /// Insertion ordering: each task goes just before the last position, scanning from the end,
        /// where all its finished-task prerequisites lie among the tasks already scanned, otherwise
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
                    // With no prerequisites this is true immediately, so such a task is inserted
                    // before the current last element.
                    if (task.FinishedTaskIds.All(fti => taskIds.Contains(fti)))
                    {
                        index = i;
                        break;
                    }

                    taskIds.Add(sortedTasks[i].TaskId);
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
