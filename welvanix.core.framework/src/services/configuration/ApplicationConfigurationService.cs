/*
 * Answers configuration lookups from a local ConfigurationHandler. For registered values marked as
 * storage-enabled, it also consults an optional IConfigurationStorage feature and memoizes the
 * answers in a ConfigurationCache keyed by value path. Every run-level override calls
 * initializeMembers, so the storage and notification features are picked up at whatever stage they
 * become available. The notification handlers either force the storage to be looked up again or
 * clear the cache, and Exit unregisters them. A thread-static call counter keeps a storage request
 * from starting another one on the same thread; nested lookups get the local value instead. An RPC
 * or remoting failure drops the storage reference, and lookups then use local values until
 * initializeMembers finds the feature again.
 */
using welvanix.core.framework.constants.configuration;
using System;
using System.Linq;
using System.Runtime.Remoting;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.configuration
{
    /// <not-threadsafe />
    public sealed class ApplicationConfigurationService : Service, IApplicationConfiguration
    {
        /// <summary>
        /// Changes are logged as JSON only once the run level is past Load. If ServiceManager is
        /// null, the lifted comparison is false and nothing is logged.
        /// </summary>
        public void LoadConfiguration(string configuration)
        {
            configurationHandler.LoadConfiguration(configuration);
            if (this.ServiceManager?.CurrentRunLevel > RunLevel.Load)
            {
                LogDebug($"Changed application configuration content:{Environment.NewLine}{configurationHandler.ConvertConfigurationToJson()}");
            }
        }

        public string ConvertConfigurationToJson(string root = null)
        {
            return configurationHandler.ConvertConfigurationToJson(root);
        }

        /// <summary>
        /// Merges child names from storage with the local ones. Storage is asked only when no
        /// storage call is already running on this thread, and any failure leaves only the local
        /// names.
        /// </summary>
        public string[] GetValuePathChildrenNames(string valuePath)
        {
            var storageValue = Array.Empty<string>();
            try
            {
                // The counter is incremented before the test. A nested call made while the storage
                // request runs therefore sees 2 and skips storage, and the finally block restores
                // the count.
                callCount++;
                if (callCount == 1)
                {
                    storageValue = configurationStorage?.GetValuePathChildrenNames(ConfigurationScopes.Global, 1, 0, valuePath) ?? storageValue;
                }
            }
            catch (RpcFailedException)
            {
                configurationStorage = null;
            }
            catch (RemotingException)
            {
                configurationStorage = null;
            }
            catch
            {
            }
            finally
            {
                callCount--;
            }

            // Union already drops duplicates and keeps storage names first, with a case-sensitive
            // comparison. For example, storage {a, b} and local {b, c} give {a, b, c}.
            return storageValue.Union(configurationHandler.GetValuePathChildrenNames(valuePath)).Distinct().ToArray();
        }

        public T GetValue<T>(string valuePath, T defaultValue)
        {
            return configurationHandler.GetValue(valuePath, defaultValue);
        }

        public T GetValue<T>(string valuePath, T defaultValue, T minValue, T maxValue) where T : IComparable
        {
            return configurationHandler.GetValue(valuePath, defaultValue, minValue, maxValue);
        }

        public T[] GetValues<T>(string valuePath, T[] defaultValue)
        {
            return configurationHandler.GetValues(valuePath, defaultValue);
        }

        /// <summary>
        /// An id that was never registered throws from the registry. The local value, falling back
        /// to the registered default, serves both as the answer when storage cannot be used and as
        /// the fallback passed to storage.
        /// </summary>
        public T GetValue<T>(int applicationConfigurationValueId)
        {
            var applicationConfigurationValue = ApplicationConfigurationValueRegistry.GetApplicationConfigurationValue(applicationConfigurationValueId);
            // The registered DefaultValue is cast to T. A boxed value of another type throws
            // InvalidCastException; for example, a boxed int read as long fails.
            var defaultValue = configurationHandler.GetValue(applicationConfigurationValue.Path, (T)applicationConfigurationValue.DefaultValue);
            if (!applicationConfigurationValue.IsStorageEnabled || configurationStorage == null || callCount != 0)
            {
                return defaultValue;
            }

            // The factory runs only when the path is not yet cached. Whatever it returns,
            // including the fallback after a failure, stays cached until the cache is cleared.
            return configurationCache.GetValue(applicationConfigurationValue.Path, defaultValue, _ =>
            {
                try
                {
                    callCount++;
                    // Storage returns an object, and ChangeType converts it to T. For example, a
                    // stored long 5 becomes int 5 when T is int.
                    return (T)Convert.ChangeType(configurationStorage.GetValue(ConfigurationScopes.Global, 1, 0, applicationConfigurationValue.Path, defaultValue), typeof(T));
                }
                catch (RpcFailedException)
                {
                    configurationStorage = null;
                }
                catch (RemotingException)
                {
                    configurationStorage = null;
                }
                catch (Exception exception)
                {
                    // Unexpected errors are logged and also drop the storage, so later lookups
                    // stay local.
                    LogError($"Error while requesting config value ({ConfigurationScopes.Global}, 1, 0, {applicationConfigurationValue.Path}) {configurationStorage}: {exception}");
                    configurationStorage = null;
                }
                finally
                {
                    callCount--;
                }

                // This is reached only after one of the catches above, and the cache then keeps
                // this local value for the path.
                return defaultValue;
            });
        }

        /// <summary>
        /// Follows the same steps as the single-value overload. The defaults are passed to storage
        /// as object[], and each returned element is converted to T. A null answer from storage is
        /// cached and returned as null.
        /// </summary>
        public T[] GetValues<T>(int applicationConfigurationValueId)
        {
            var applicationConfigurationValue = ApplicationConfigurationValueRegistry.GetApplicationConfigurationValue(applicationConfigurationValueId);
            var defaultValue = configurationHandler.GetValues(applicationConfigurationValue.Path, (T[])applicationConfigurationValue.DefaultValue);
            if (!applicationConfigurationValue.IsStorageEnabled || configurationStorage == null || callCount != 0)
            {
                return defaultValue;
            }

            return configurationCache.GetValue(applicationConfigurationValue.Path, defaultValue, _ =>
            {
                try
                {
                    callCount++;
                    return configurationStorage.GetValues(ConfigurationScopes.Global, 1, 0, applicationConfigurationValue.Path, defaultValue?.Cast<object>().ToArray())?.Select(v => Convert.ChangeType(v, typeof(T))).Cast<T>().ToArray();
                }
                catch (RpcFailedException)
                {
                    configurationStorage = null;
                }
                catch (RemotingException)
                {
                    configurationStorage = null;
                }
                catch (Exception exception)
                {
                    LogError($"Error while requesting config value ({ConfigurationScopes.Global}, 1, 0, {applicationConfigurationValue.Path}) {configurationStorage}: {exception}");
                    configurationStorage = null;
                }
                finally
                {
                    callCount--;
                }

                return defaultValue;
            });
        }

        /// <summary>
        /// Each stage repeats initializeMembers because each step in it does nothing once done, and
        /// a feature missing earlier may exist now.
        /// </summary>
        protected override void Configure()
        {
            base.Configure();
            initializeMembers();
        }

        protected override void Load()
        {
            base.Load();
            initializeMembers();
        }

        protected override void Instantiate()
        {
            base.Instantiate();
            initializeMembers();
            // Logs the content once at Instantiate. Loads after the Load stage are logged by
            // LoadConfiguration itself.
            LogDebug($"Initial application configuration content:{Environment.NewLine}{configurationHandler.ConvertConfigurationToJson()}");
        }

        protected override void Register()
        {
            base.Register();
            initializeMembers();
        }

        protected override void Initialize()
        {
            base.Initialize();
            initializeMembers();
        }

        protected override void Startup()
        {
            base.Startup();
            initializeMembers();
        }

        protected override void Activate()
        {
            base.Activate();
            initializeMembers();
        }

        protected override void Run()
        {
            base.Run();
            initializeMembers();
        }

        /// <summary>
        /// An id of 0 means that handler was never registered, so it is skipped.
        /// </summary>
        protected override void Exit()
        {
            if (availableHandlerId > 0 && notification != null)
            {
                notification.UnregisterNotifyHandler(availableHandlerId);
            }

            if (changedHandlerId > 0 && notification != null)
            {
                notification.UnregisterNotifyHandler(changedHandlerId);
            }

            base.Exit();
        }

        /// <summary>
        /// Finding storage for the first time, or again after it was dropped, clears the cache.
        /// Values cached from local fallbacks are then requested from storage.
        /// </summary>
        private void initializeMembers()
        {
            if (configurationStorage == null)
            {
                configurationStorage = this.ServiceManager.GetFeature<IConfigurationStorage>(false);
                if (configurationStorage != null)
                {
                    configurationCache.Clear();
                }
            }

            notification = notification ?? this.ServiceManager.GetFeature<INotification>(false);

            // A handler id of 0 marks "not registered yet" and keeps repeated calls from
            // registering twice.
            if (notification != null && availableHandlerId == 0)
            {
                availableHandlerId = notification.RegisterNotifyHandler<int>("welvanix.configuration.storageAvailabe", handleConfigurationStorageAvailable);
            }

            if (notification != null && changedHandlerId == 0)
            {
                changedHandlerId = notification.RegisterNotifyHandler<int>("welvanix.configuration.changed", handleConfigurationChanged);
            }
        }

        /// <summary>
        /// Before Activate, the storage reference is dropped and looked up again, which also clears
        /// the cache. From Activate on, the notification is ignored.
        /// </summary>
        private void handleConfigurationStorageAvailable(int data)
        {
            if (this.ServiceManager.CurrentRunLevel < RunLevel.Activate)
            {
                configurationStorage = null;
                initializeMembers();
            }
        }

        /// <summary>
        /// The next lookup of each storage-enabled value queries storage again.
        /// </summary>
        private void handleConfigurationChanged(int data)
        {
            configurationCache.Clear();
        }

        /// <summary>
        /// The count is per thread, so one thread's storage call does not send other threads to
        /// local values. Being static, it is shared by all instances on that thread.
        /// </summary>
        [ThreadStatic]
        private static int callCount;

        private readonly ConfigurationCache configurationCache = new ConfigurationCache();
        private readonly ConfigurationHandler configurationHandler = new ConfigurationHandler();
        private IConfigurationStorage configurationStorage;
        private long availableHandlerId;
        private long changedHandlerId;
        private INotification notification;
    }
}
