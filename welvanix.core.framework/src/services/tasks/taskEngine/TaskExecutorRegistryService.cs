/*
 * Maps task type ids to executors; registering an id again replaces the earlier executor, and
 * lookups of unknown ids return null.
 */
using System.Collections.Concurrent;

using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.constants.services;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public sealed class TaskExecutorRegistryService : Service, ITaskExecutorRegistry, IFeature
	{
		private readonly ConcurrentDictionary<string, ITaskExecutor> taskExecutors = new ConcurrentDictionary<string, ITaskExecutor>();

		public void RegisterTaskExecutor(string taskTypeId, ITaskExecutor taskExecutor)
		{
			taskExecutors[taskTypeId] = taskExecutor;
		}

		public ITaskExecutor GetTaskExecutor(string taskTypeId)
		{
			// A null id makes the concurrent dictionary throw ArgumentNullException.
			if (!taskExecutors.TryGetValue(taskTypeId, out ITaskExecutor taskExecutor))
			{
				return null;
			}
			return taskExecutor;
		}
	}
}
