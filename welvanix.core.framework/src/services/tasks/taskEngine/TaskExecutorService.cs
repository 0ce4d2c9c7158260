/*
 * Base for task executors: at startup it registers itself under TaskTypeId, and on each call it
 * turns the untyped task data into typed values before calling the subclass. The parameter and
 * previous result are used directly when they already have the expected type; otherwise they are
 * converted by a JSON round trip. A fresh result object is attached to the task result first, so
 * the subclass fills it in place. On any failure the inputs are logged as indented JSON and the
 * exception is rethrown.
 */
using System.Threading;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;

using Newtonsoft.Json;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public abstract class TaskExecutorService<TConfigurationParameter, TResultValue> : Service, ITaskExecutor
		where TConfigurationParameter : class
		where TResultValue : class, new()
	{
		[InjectedService(RunLevel.Startup)]
		private ITaskExecutorRegistry taskExecutorRegistry;

		private readonly JsonSerializerSettings autoSerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

		public abstract string TaskTypeId { get; }

		public void ExecuteTask(TaskConfigurationData taskConfiguration, TaskResultData taskResult, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
		{
			try
			{
				TConfigurationParameter parameter = taskConfiguration.Parameter as TConfigurationParameter;
				// Conversion runs only when a value exists but is not of the expected type; Auto
				// type-name handling writes $type only where a runtime type differs from the
				// declared one.
				if ((taskConfiguration.Parameter != null) && (parameter == null))
				{
					parameter = JsonConvert.DeserializeObject<TConfigurationParameter>(
						JsonConvert.SerializeObject(taskConfiguration.Parameter, autoSerializerSettings),
						autoSerializerSettings);
				}

				TResultValue previousResult = taskConfiguration.PreviousResult?.Value as TResultValue;
				if ((taskConfiguration.PreviousResult?.Value != null) && (previousResult == null))
				{
					previousResult = JsonConvert.DeserializeObject<TResultValue>(
						JsonConvert.SerializeObject(taskConfiguration.PreviousResult?.Value, autoSerializerSettings),
						autoSerializerSettings);
				}

				TResultValue resultValue = new TResultValue();
				// Attached before execution, so partial results stay on taskResult even if the
				// subclass throws.
				taskResult.Value = resultValue;

				ExecuteTask(taskConfiguration, parameter, previousResult, taskResult, resultValue, 
					cancelContextEvent, notLongerAliveTaskEvent, terminateTaskEngineEvent);
			}
			catch
			{
				// Task execution failed: Dump task configuration data for diagnostic purposes.
				LogError("Parameter = " + JsonConvert.SerializeObject(taskConfiguration.Parameter, Formatting.Indented));
				LogError("Previous Value = " + JsonConvert.SerializeObject(taskConfiguration.PreviousResult?.Value, Formatting.Indented));
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		protected abstract void ExecuteTask(TaskConfigurationData taskConfiguration, TConfigurationParameter parameter, TResultValue previousValue,
			TaskResultData result, TResultValue resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent);

		protected override void Startup()
		{
			base.Startup();

			// Registration happens at startup, so the executor can be looked up by its type id
			// from then on.
			taskExecutorRegistry.RegisterTaskExecutor(TaskTypeId, this);
		}
	}
}
