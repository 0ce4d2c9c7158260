/*
 * Maps task type ids to workflows in a concurrent dictionary and exposes that lookup as the
 * ITaskWorkflowRegistry feature.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskScheduler
{
	public sealed class TaskWorkflowRegistryService : Service, ITaskWorkflowRegistry
	{
		private readonly ConcurrentDictionary<string, ITaskWorkflow> taskWorkflows =
			new ConcurrentDictionary<string, ITaskWorkflow>();

		/// <summary>
		/// Registering an id again replaces the earlier workflow.
		/// </summary>
		public void RegisterTaskWorkflow(string taskTypeId, ITaskWorkflow taskWorkflow) =>
			this.taskWorkflows[taskTypeId] = taskWorkflow;

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for an unregistered id.
		/// </summary>
		public ITaskWorkflow GetTaskWorkflow(string taskTypeId)
			=> this.taskWorkflows[taskTypeId];

		public override IEnumerable<Type> GetImplementedFeatures()
		{
			yield return typeof(ITaskWorkflowRegistry);
		}
	}
}
