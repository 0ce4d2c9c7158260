/*
 * Base for a per-user configuration object of type T, kept as a serialized file in the current
 * user's configuration directory and shared through SynchronizationService. On Load, a missing
 * user file is seeded from the machine configuration, which is moved, or else from the
 * installation configuration, which is copied; the file is then deserialized and its passwords are
 * filled from the credential manager. Passwords stay out of the file: SetData stores them in the
 * credential manager and clears them before writing, and GetData fills them back on every read.
 * The setter stamps each new value with the current UTC tick count as its version. A failed update
 * marks the data stale and shuts the program down.
 */
using welvanix.core.framework.constants.system;
using System;
using System.IO;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.services.communication.sync;

namespace welvanix.core.framework.services.configuration
{
    public abstract class BaseConfigurationService<T> : SynchronizationService<T>, IBaseConfiguration<T> where T : class
    {
        /// <summary>
        /// The change message is passed on to the synchronization base and also exposed through
        /// NotifyBaseConfigurationChangedMessage.
        /// </summary>
        protected BaseConfigurationService(
            string notifyBaseConfigurationChangedMessage,
            int initializationMilliseconds = 2000
        ) : base(notifyBaseConfigurationChangedMessage, initializationMilliseconds)
        {
            NotifyBaseConfigurationChangedMessage = notifyBaseConfigurationChangedMessage;
        }

        public abstract string BaseConfigurationFileName { get; }

        public abstract string BaseConfigurationServiceName { get; }

        protected abstract bool AreConfigurationsEqual(T currentValue, T newValue);

        protected abstract long GetVersion(T baseConfiguration);

        protected abstract void SetVersion(ref T baseConfiguration, long version);

        protected abstract void FillPasswordPropertyValues(ref T baseConfiguration, Func<string, string> getPassword);

        protected abstract void SavePasswordPropertyValues(T baseConfiguration, Action<string, string> setPassword);

        protected abstract void ClearPasswordPropertyValues(ref T baseConfiguration);

        /// <summary>
        /// The version is read from the data itself, and is 0 when there is no data. It changes
        /// only through SetVersion in the BaseConfiguration setter.
        /// </summary>
        protected override long DataVersion
        {
            get => Data == null ? 0 : GetVersion(Data);
            set => throw new NotSupportedException();
        }

        public string NotifyBaseConfigurationChangedMessage { get; }

        public T BaseConfiguration
        {
            // Returns null while the data is not up to date, for example after OnUpdateDataFailed.
            // Otherwise the copy is returned with passwords filled.
            get
            {
                lock (access)
                {
                    if (!IsDataUpToDate)
                    {
                        return null;
                    }

                    return GetData();
                }
            }
            // An equal value is a no-op: no new version, no file write and no notification. If
            // reading or comparing fails, the error is logged and the new value is treated as
            // different.
            set
            {
                lock (access)
                {
                    try
                    {
                        try
                        {
                            var currentValue = GetData();
                            if (currentValue != null && AreConfigurationsEqual(currentValue, value))
                            {
                                return;
                            }
                        }
                        catch (Exception exception)
                        {
                            LogError($"Error while getting & comparing current with new value: {exception}");
                        }

                        // The version is the UTC tick count at the moment of the set.
                        SetVersion(ref value, currentTime.GetCurrentUtcTime().Ticks);

                        SetData(value, notify: true);
                    }
                    catch (Exception exception)
                    {
                        OnUpdateDataFailed(exception);
                        throw;
                    }
                }
            }
        }

        protected override void Load()
        {
            base.Load();
            try
            {
                // When a credential is invalidated, the password stored for that user name is
                // deleted from the credential manager.
                credentialInvalidatedHandlerId = notification.RegisterNotifyHandler<string>("welvanix.credential.invalidated", removeCredential);

                baseConfigDirectory = applicationPathService.GetCurrentUserConfigurationPath();
                baseConfigFileName = Path.Combine(baseConfigDirectory, BaseConfigurationFileName);

                var installationConfigFileName = Path.Combine(applicationPathService.InstallationConfigurationPath, BaseConfigurationFileName);
                var machineConfigFileName = Path.Combine(applicationPathService.MachineConfigurationPath, BaseConfigurationFileName);

                fileSystem.CreateDirectory(baseConfigDirectory);
                // Seeding happens only when the user file does not exist. The machine file takes
                // precedence and is moved away from its location; otherwise the installation file
                // is copied byte for byte.
                if (fileSystem.FileExists(machineConfigFileName) && !fileSystem.FileExists(baseConfigFileName))
                {
                    fileSystem.FileRename(machineConfigFileName, baseConfigFileName);
                }
                else if (fileSystem.FileExists(installationConfigFileName) && !fileSystem.FileExists(baseConfigFileName))
                {
                    fileSystem.WriteAllBytes(baseConfigFileName, fileSystem.ReadAllBytes(installationConfigFileName));
                }

                LogDiagnostic($"Loading base configuration from file {baseConfigFileName}");
                // Without a file, no data is set and the service starts with none.
                if (fileSystem.FileExists(baseConfigFileName))
                {
                    var serialized = fileSystem.ReadAllText(baseConfigFileName);
                    var baseConfiguration = objectSerializer.Deserialize<T>(serialized);
                    if (baseConfiguration != null)
                    {
                        try
                        {
                            // A missing credential manager is rethrown so that Load fails. Any
                            // other password error discards the whole configuration, and null is
                            // stored.
                            FillPasswordPropertyValues(ref baseConfiguration, getPassword);
                        }
                        catch (CredentialManagerNotAvailableException exception)
                        {
                            LogError($"Restart base configuration micro service, because the credential manager is not available: {exception.Message}");
                            throw;
                        }
                        catch (Exception exception)
                        {
                            LogError($"Refusing '{BaseConfigurationServiceName}'-configuration, because an error occurred while retrieving account password(s): {exception.Message}");
                            baseConfiguration = null;
                        }
                    }

                    // When the run level is past Configure, SetData also handles the file. A
                    // non-null value has its passwords saved and the file rewritten without them;
                    // null renames the file to a backup.
                    SetData(baseConfiguration, notify: false);
                }
            }
            catch (Exception exception)
            {
                // Any Load failure is reported as an error health message for the component and
                // then rethrown.
                systemHealthClient.SetComponentHealthMessage(HealthSeverities.Error, exception.Message.ToLanguageString());
                throw;
            }
        }

        protected override void Register()
        {
            base.Register();
            // Makes this instance reachable over RPC under the service name given by the derived
            // class.
            rpc.RegisterFeatureInstance(BaseConfigurationServiceName, () => this, true, false);
        }

        protected override void Exit()
        {
            notification.UnregisterNotifyHandler(credentialInvalidatedHandlerId);
            base.Exit();
        }

        /// <summary>
        /// Marks the data stale, so the BaseConfiguration getter returns null, and asks the program
        /// to shut down.
        /// </summary>
        protected override void OnUpdateDataFailed(Exception exception)
        {
            LogDebug(exception.ToString());
            IsDataUpToDate = false;
            LogDebug($"OnUpdateDataFailed() - {exception.Message}");
            program.InitiateShutdown();
        }

        /// <summary>
        /// The stored data has its passwords cleared, so each read fills them again from the
        /// credential manager.
        /// </summary>
        protected override T GetData()
        {
            var data = base.GetData();
            if (data != null)
            {
                FillPasswordPropertyValues(ref data, getPassword);
            }

            return data;
        }

        /// <summary>
        /// File persistence happens only past Configure; earlier, only the base data is set.
        /// Passwords must be saved before they are cleared, or they would be lost.
        /// </summary>
        protected override void SetData(T data, bool notify)
        {
            if (this.ServiceManager.CurrentRunLevel > RunLevel.Configure)
            {
                if (data != null)
                {
                    SavePasswordPropertyValues(data, setPassword);
                    ClearPasswordPropertyValues(ref data);

                    if (!fileSystem.DirectoryExists(baseConfigDirectory))
                    {
                        fileSystem.CreateDirectory(baseConfigDirectory);
                    }

                    fileSystem.WriteAllText(baseConfigFileName, objectSerializer.Serialize(data, true));
                }
                else
                {
                    // Null data keeps no file: the existing one is renamed with a UTC timestamp in
                    // yyyyMMddHHmmss form and a .bak suffix.
                    fileSystem.FileRename(baseConfigFileName, $"{baseConfigFileName}.{currentTime.GetCurrentUtcTime():yyyyMMddHHmmss}.bak");
                }
            }

            // The base receives the data with passwords cleared whenever the file branch above
            // ran.
            base.SetData(data, notify);
        }

        private string getPassword(string userName)
        {
            return credentialManager.GetUserPassword(userName);
        }

        private void setPassword(string userName, string password)
        {
            credentialManager.SetUserPassword(userName, password);
        }

        private void removeCredential(string userName)
        {
            credentialManager.DeleteUserPassword(userName);
        }

        [InjectedService(RunLevel.Load)]
        private IApplicationPath applicationPathService;
        [InjectedService(RunLevel.Load)]
        private IFileSystem fileSystem;
        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer;
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;
        [InjectedService(RunLevel.Load)]
        private IProgram program;
        [InjectedService(RunLevel.Load)]
        private ICredentialManager credentialManager;
        [InjectedService(RunLevel.Load)]
        private INotification notification;
        /// <summary>
        /// The RPC service is needed only by Register, so it is injected for that run level.
        /// </summary>
        [InjectedService(RunLevel.Register)]
        private IRpc rpc;
        [InjectedService(RunLevel.Load)]
        private ISystemHealthClient systemHealthClient;
        private string baseConfigDirectory;
        private string baseConfigFileName;
        private long credentialInvalidatedHandlerId;
    }
}
