using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.ui.viewModels
{
    /// <summary>
    /// View-model that works with the services of one service manager and logs through its logger.
    /// </summary>
    public abstract class ServiceManagerViewModel : ViewModelBase
    {
        protected ServiceManagerViewModel(ServiceManager serviceManager)
        {
            ServiceManager = serviceManager;
        }

        protected ServiceManager ServiceManager { get; }

        protected void LogDebug(string message, params object[] parameters) => ServiceManager.GetFeature<ILogger>(true)?.Debug(GetType().Name, format(message, parameters));

        protected void LogWarning(string message, params object[] parameters) => ServiceManager.GetFeature<ILogger>(true)?.Warning(GetType().Name, format(message, parameters));

        protected void LogError(string message, params object[] parameters) => ServiceManager.GetFeature<ILogger>(true)?.Error(GetType().Name, format(message, parameters));

        /// <summary>
        /// A message without parameters is taken as it stands, so braces in it need no escaping.
        /// </summary>
        private static string format(string message, object[] parameters) => parameters.Length == 0 ? message : string.Format(message, parameters);
    }
}
