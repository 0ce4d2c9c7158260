/*
 * Base class for typed task lifecycle handlers that are chained per task type. Each public
 * lifecycle method converts the configuration's Parameter to TTaskParameter, passes both to the
 * matching protected virtual hook, logs any exception from the conversion or the hook, and then
 * forwards the same call to NextTaskEventHandler. Subclasses override only the hooks they need,
 * since the others do nothing. During Register the instance adds itself to the injected registry,
 * and the registry sets NextTaskEventHandler.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.extensions;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.data.tasks;
using System;

namespace welvanix.core.framework.services.tasks
{
    public abstract class TaskEventHandlerBaseService<TTaskParameter> : Service, ITaskEventHandler
    {
        /// <summary>
        /// Resolved through the InjectedService attribute at RunLevel.Register and used only in
        /// Register().
        /// </summary>
        [InjectedService(RunLevel.Register)] private ITaskEventHandlerRegistry registry;

        /// <summary>
        /// Key under which the registry files this handler; handlers that share a key are chained
        /// together.
        /// </summary>
        public abstract string TaskTypeId { get; }

        /// <summary>
        /// Set by the registry to the handler registered earlier for the same TaskTypeId; null ends
        /// the chain.
        /// </summary>
        public ITaskEventHandler NextTaskEventHandler { get; set; }

        /// <summary>
        /// Conversion happens inside the try, so a Parameter that cannot be converted to
        /// TTaskParameter is logged like a hook failure and the next handler is still notified. The
        /// other lifecycle methods follow the same pattern.
        /// </summary>
        public void OnTaskSaving(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskSaving(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            // Forwarding sits outside the try, so an exception in this handler's hook never keeps
            // the rest of the chain from being notified.
            NextTaskEventHandler?.OnTaskSaving(taskConfiguration);
        }

        public void OnTaskExecuting(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskExecuting(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskExecuting(taskConfiguration);
        }

        public void OnTaskPaused(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskPaused(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskPaused(taskConfiguration);
        }

        public void OnTaskRescheduled(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskRescheduled(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskRescheduled(taskConfiguration);
        }

        public void OnTaskSucceeded(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskSucceeded(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskSucceeded(taskConfiguration);
        }

        public void OnTaskFailed(TaskConfigurationData taskConfiguration)
        {
            try
            {
                OnTaskFailed(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>());
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskFailed(taskConfiguration);
        }

        /// <summary>
        /// Same pattern, with taskState passed unchanged to both the hook and the next handler.
        /// </summary>
        public void OnTaskDeleted(TaskConfigurationData taskConfiguration, int taskState)
        {
            try
            {
                OnTaskDeleted(taskConfiguration, taskConfiguration.Parameter.Convert<TTaskParameter>(), taskState);
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }
            NextTaskEventHandler?.OnTaskDeleted(taskConfiguration, taskState);
        }

        /// <summary>
        /// Calls base.Register first, then registers this instance, which makes it the head of its
        /// type's chain, ahead of any handler registered earlier.
        /// </summary>
        protected override void Register()
        {
            base.Register();

            registry.RegisterTaskEventHandler(this);
        }

        /// <summary>
        /// The hooks do nothing by default, so a subclass overrides only the events it handles.
        /// </summary>
        protected virtual void OnTaskSaving(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskExecuting(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskPaused(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskRescheduled(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskFailed(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskSucceeded(TaskConfigurationData taskConfiguration, TTaskParameter parameter)
        {
        }

        protected virtual void OnTaskDeleted(TaskConfigurationData taskConfiguration, TTaskParameter parameter, int taskState)
        {
        }
    }
}
