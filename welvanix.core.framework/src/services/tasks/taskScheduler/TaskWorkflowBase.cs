/*
 * Adapts loosely typed task parameters and results to TConfigurationParameter and TResultValue,
 * then hands them to overridable hooks that return follow-up tasks. Each value is cast directly
 * when its runtime type fits, and otherwise goes through a Newtonsoft JSON round trip.
 * GetNextTasks also reschedules a top-level task whose parameter carries a schedule series, when
 * the hook produced no next tasks. The copy is passed through AdaptRescheduledTaskConfiguration
 * before it is returned.
 */
using System;
using Newtonsoft.Json;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskScheduler
{
	public abstract class TaskWorkflowBase<TConfigurationParameter, TResultValue>
		: ITaskWorkflow where TConfigurationParameter : class where TResultValue : class
	{
		/// <summary>
		/// Converts both values and returns whatever GetChildrenTasks gives, which is an empty
		/// array unless overridden. The task state is not checked here.
		/// </summary>
		public TaskConfigurationData[] GetChildTasks(
			ServiceManager serviceManager,
			TaskConfigurationData taskConfiguration,
			TaskResultData taskResult)
		{
			this.convert(taskConfiguration, out TConfigurationParameter configurationParameter);
			this.convert(taskResult, out TResultValue resultValue);

			TaskConfigurationData[] children = this.GetChildrenTasks(
				serviceManager, taskConfiguration, configurationParameter, taskResult, resultValue);

			return children;
		}

		/// <summary>
		/// Returns hook results for succeeded tasks, and in any case a reschedule when the hook
		/// gave nothing.
		/// </summary>
		public TaskConfigurationData[] GetNextTasks(
			ServiceManager serviceManager,
			TaskConfigurationData taskConfiguration,
			TaskResultData taskResult)
		{
			this.convert(taskConfiguration, out TConfigurationParameter configurationParameter);
			this.convert(taskResult, out TResultValue resultValue);

			// Non-succeeded tasks never reach the hook. They can still be rescheduled below.
			var nextTasks = taskResult.TaskState == TaskStates.Succeeded
				? this.GetNextTasks(
					serviceManager, taskConfiguration, configurationParameter, taskResult, resultValue)
				: Array.Empty<TaskConfigurationData>();
			// Rescheduling applies only to tasks with ParentTaskId 0 or less, and only when no
			// next task was produced.
			if (nextTasks.Length == 0 && taskConfiguration.ParentTaskId <= 0L &&
			    configurationParameter is ITaskScheduleSeries taskScheduleSeries &&
			    taskScheduleSeries.TaskSchedule != null)
			{
				var now = serviceManager.GetFeature<ICurrentTime>(true)
					.GetCurrentUtcTime();
				// Schedules compute the next time from the task's own scheduled time and the
				// current UTC time.
				var next = taskScheduleSeries.TaskSchedule.CalculateNextScheduledTime(
					taskConfiguration.ScheduledTime,
					now);
				// A MinValue or MaxValue result means no further run, so the empty array is
				// returned.
				if (next > DateTime.MinValue && next < DateTime.MaxValue)
				{
					// The copy keeps context, parameter, priority, site, type and notify message.
					// Only ScheduledTime is new. Id and ParentTaskId are not set on it.
					var config = this.AdaptRescheduledTaskConfiguration(
						new TaskConfigurationData
						{
							ContextId = taskConfiguration.ContextId,
							Parameter = taskConfiguration.Parameter,
							Priority = taskConfiguration.Priority,
							ScheduledTime = next,
							SiteId = taskConfiguration.SiteId,
							TaskTypeId = taskConfiguration.TaskTypeId,
							FinishedNotifyMessage = taskConfiguration.FinishedNotifyMessage
						});
					// A subclass that returns null from the adapt hook cancels the reschedule.
					nextTasks = config != null ? new[] { config } : nextTasks;
				}
			}

			return nextTasks;
		}

		/// <summary>
		/// Subclasses may change or drop the rescheduled copy. The default returns it unchanged.
		/// </summary>
		protected virtual TaskConfigurationData AdaptRescheduledTaskConfiguration(
			TaskConfigurationData taskConfiguration) => taskConfiguration;

		/// <summary>
		/// A parameter whose runtime type differs, for example one held as a generic JSON object,
		/// is serialized and read back as TConfigurationParameter. A null parameter serializes to
		/// "null" and comes back as null.
		/// </summary>
		private void convert(
			TaskConfigurationData taskConfiguration,
			out TConfigurationParameter configurationParameter)
		{
			var parameterType = taskConfiguration.Parameter?.GetType();
			configurationParameter = parameterType != null &&
			                         typeof(TConfigurationParameter)
				                         .IsAssignableFrom(parameterType)
				? taskConfiguration.Parameter as TConfigurationParameter
				: JsonConvert.DeserializeObject<TConfigurationParameter>(
					JsonConvert.SerializeObject(taskConfiguration.Parameter));
		}

		/// <summary>
		/// The same cast-or-round-trip rule applies to the result value. A null value yields a null
		/// resultValue.
		/// </summary>
		private void convert(TaskResultData taskResult, out TResultValue resultValue)
		{
			var typeValue = taskResult.Value?.GetType();
			resultValue = typeValue != null &&
			              typeof(TResultValue).IsAssignableFrom(typeValue)
				? taskResult.Value as TResultValue
				: JsonConvert.DeserializeObject<TResultValue>(
					JsonConvert.SerializeObject(taskResult.Value));
		}

		/// <summary>
		/// Both hooks return empty arrays unless a subclass overrides them.
		/// </summary>
		protected virtual TaskConfigurationData[] GetChildrenTasks(
			ServiceManager serviceManager,
			TaskConfigurationData taskConfiguration,
			TConfigurationParameter configurationParameter,
			TaskResultData taskResult,
			TResultValue resultValue) => Array.Empty<TaskConfigurationData>();

		protected virtual TaskConfigurationData[] GetNextTasks(
			ServiceManager serviceManager,
			TaskConfigurationData taskConfiguration,
			TConfigurationParameter parameter,
			TaskResultData taskResult,
			TResultValue resultValue) => Array.Empty<TaskConfigurationData>();
	}
}
