using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.logging.local;
using JetBrains.Annotations;

namespace welvanix.core.framework.services
{
    /// <summary>
    /// The service manager controls the run levels of the currently registered services.
    /// </summary>
    public sealed class ServiceManager
    {
        #region properties

        /// <summary>
        /// A user defined identifier of the current instance.
        /// This can used to identify the instance instead of using InstanceId in log analysis.
        /// </summary>
        [PublicAPI]
        public string Name { get; set; }

        /// <summary>
        /// This list contains services that implement features from other sources.
        /// External features are typically reported by executables that are running outside of the ServiceManager.
        /// External features are used to create service instances that need to be known by other executables too.
        /// E.g. remote store must make the feature IConfigurationStore public.
        /// </summary>
        private readonly List<IFeature> externalServices = new List<IFeature>();

        /// <summary>
        /// Stores the feature types associated with the service instances that implement a feature type.
        /// </summary>
        private readonly Dictionary<Type, object> featureImplementations = new Dictionary<Type, object>();

        /// <summary>
        /// A synchronization handle for writing the diagnostic log.
        /// </summary>
        private static readonly object LogAccess = new object();

        /// <summary>
        /// Contains all currently active ServiceManager instances.
        /// </summary>
        private static readonly List<ServiceManager> Instances = new List<ServiceManager>();

        /// <summary>
        /// Filename of the diagnostic log
        /// </summary>
        private string logFileName;

        /// <summary>
        /// Application name used in the diagnostic log
        /// </summary>
        private string applicationName;

        /// <summary>
        /// This property returns the currently active ServiceManager instances.
        /// </summary>
        [NotNull]
        public static ServiceManager[] ActiveInstances
        {
            // This returns a snapshot. Instances started or terminated later do not change an
            // array already returned.
            get
            {
                lock (Instances)
                {
                    return Instances.ToArray();
                }
            }
        }

        /// <summary>
        /// This method restores the starting point of the ServiceManager for unit tests.
        /// </summary>
        // ReSharper disable UnusedMember.Global
        public static void StartTest()
        // ReSharper restore UnusedMember.Global
        {
            lock (Instances)
            {
                // This clears only the list. Instance ids keep counting up.
                Instances.Clear();
            }
        }

        /// <summary>
        /// Stores a reference to the required service features.
        /// </summary>
        private readonly List<IService> registeredServices = new List<IService>();

        /// <summary>
        /// The access object when running the service manager.
        /// </summary>
        private readonly object runAccess = new object();

        /// <summary>
        /// The target run levels to retrieve for a run level depending on the value of levelSucceeded.
        /// </summary>
        private readonly Dictionary<RunLevel, Dictionary<bool, RunLevel>> runLevelStateMachine = new Dictionary<RunLevel, Dictionary<bool, RunLevel>>
        {
            { RunLevel.None, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Configure },
                { false, RunLevel.Terminate },
            } },
            { RunLevel.Configure, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Load },
                { false, RunLevel.Terminate },
            } },
            { RunLevel.Load, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Instantiate },
                { false, RunLevel.Exit },
            } },
            { RunLevel.Instantiate, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Register },
                { false, RunLevel.Exit },
            } },
            { RunLevel.Register, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Initialize },
                { false, RunLevel.Exit },
            } },
            { RunLevel.Initialize, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Startup },
                { false, RunLevel.Exit },
            } },
            { RunLevel.Startup, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Activate },
                { false, RunLevel.Shutdown },
            } },
            { RunLevel.Activate, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Run },
                { false, RunLevel.Deactivate },
            } },
            { RunLevel.Run, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Deactivate },
                { false, RunLevel.Deactivate },
            } },
            { RunLevel.Deactivate, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Shutdown },
                { false, RunLevel.Shutdown },
            } },
            { RunLevel.Shutdown, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Exit },
                { false, RunLevel.Exit },
            } },
            { RunLevel.Exit, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Terminate },
                { false, RunLevel.Terminate },
            } },
            { RunLevel.Terminate, new Dictionary<bool, RunLevel>
            {
                { true, RunLevel.Terminate },
                { false, RunLevel.Terminate },
            } },
        };

        /// <summary>
        /// Lock object to prevent concurrent service access (e.g. add/register service while service SR checks for
        /// services)
        /// </summary>
        private readonly object serviceAccess = new object();

        /// <summary>
        /// Stores if the current run step execution of services has succeeded.
        /// If this is set to false on run time, running services is aborted.
        /// </summary>
        private bool levelSucceeded = true;

        /// <summary>
        /// This instance contains the current operating system process id.
        /// </summary>
        private int processId = -1;

        /// <summary>
        /// Returns the current run level of the services.
        /// </summary>
        [PublicAPI]
        public RunLevel CurrentRunLevel { get; private set; } = RunLevel.None;

        /// <summary>
        /// This field stores the current service manager instance id.
        /// </summary>
        public int InstanceId { get; } = getNextInstanceId();

        /// <summary>
        /// Returns the assigned value handler that is used by configuration features.
        /// </summary>
        [Hide]
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public IConfigurationHandler InitialValueHandler { get; } = new ConfigurationHandler();

        /// <summary>
        /// This field holds the last successfully executed run level.
        /// This can be compared against the current run level to detect cascading run levels.
        /// </summary>
        private RunLevel lastExecutedRunLevel = RunLevel.None;

        #endregion

        #region construction

        /// <summary>
        /// Constructs a ServiceManager instance and loads the initial values if they are present
        /// </summary>
        [PublicAPI]
        public ServiceManager()
        {
            // The file initialValues.json is looked up first in the private search path, or the
            // base directory if there is none, and then beside this assembly. Only the first file
            // found is loaded. If neither exists, the handler stays empty.
            var applicationDirectory = Path.Combine
                (AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory,
                 "initialValues.json");

            if (File.Exists(applicationDirectory))
            {
                InitialValueHandler.LoadConfiguration(File.ReadAllText(applicationDirectory));
            }
            else
            {
                applicationDirectory =
                    Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "initialValues.json");

                if (File.Exists(applicationDirectory))
                {
                    InitialValueHandler.LoadConfiguration(File.ReadAllText(applicationDirectory));
                }
            }
        }

        /// <summary>
        /// Constructs a ServiceManager instance for the specified service cluster
        /// </summary>
        /// <param name="serviceCluster">The service cluster that shall be run by the ServiceManager instance</param>
        [PublicAPI]
        public ServiceManager(params IFeature[] serviceCluster) : this()
        {
            // Registration order decides the service indexes, and so which of two services that
            // are ready at the same time runs first.
            foreach (var service in serviceCluster)
            {
                RegisterService(service);
            }
        }

        /// <summary>
        /// Constructs a ServiceManager instance for the specified service cluster
        /// </summary>
        /// <param name="isInPanicMode">
        /// Indicates if the service manager shall suppress error handling, so that
        /// the framework can be used to bootstrap basic services like an error reporting service.
        /// </param>
        /// <param name="serviceCluster">The service cluster that shall be run by the ServiceManager instance</param>
        [PublicAPI]
        public ServiceManager(bool isInPanicMode, params IFeature[] serviceCluster) : this()
        {
            // This is assigned after this() has run, so the initial values are already loaded
            // before panic mode takes effect.
            this.isInPanicMode = isInPanicMode;

            foreach (var service in serviceCluster)
            {
                RegisterService(service);
            }
        }

        /// <summary>
        /// Constructs a ServiceManager instance for the specified service cluster
        /// </summary>
        /// <param name="serviceClusters">The service cluster that shall be run by the ServiceManager instance</param>
        [PublicAPI]
        public ServiceManager(params IFeature[][] serviceClusters)
            : this
            (
                serviceClusters
                   .Aggregate
                    (
                        new List<IFeature>(),
                        (features, serviceCluster) =>
                        {
                            // The clusters are concatenated in the order given, so an earlier
                            // cluster wins when feature providers conflict.
                            features.AddRange(serviceCluster);
                            return features;
                        })
                   .ToArray()
            ) { }

        /// <summary>
        /// Indicates if panic mode is turned on i.e. if any error reporting shall be supressed.
        /// </summary>
        private readonly bool isInPanicMode;

        /// <summary>
        /// Stores the last service manager id
        /// </summary>
        private static int instanceId;

        /// <summary>
        /// Determines the next instance id of the service manager.
        /// </summary>
        /// <returns>The new instance id</returns>
        private static int getNextInstanceId() => Interlocked.Increment(ref instanceId);

        #endregion

        /// <summary>
        /// Registers a feature so that it can be run by the service manager.
        /// </summary>
        /// <param name="service">The service that implements one or more features</param>
        /// <param name="isInternalService">
        /// Indicates if the specified service will only be used internally or if it needs to be referenceable from
        /// other executables too
        /// </param>
        [PublicAPI]
        public void RegisterService<TService>(TService service, bool isInternalService = true)
            where TService : IFeature
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (!isInternalService && !typeof(TService).IsInterface)
            {
                throw new ArgumentException("Only interfaces can be registered as external feature.");
            }

            lock (serviceAccess)
            {
                IService serviceBase;

                if (isInternalService)
                {
                    // Internal services are registered as IService instances.
                    serviceBase = service as IService;

                    if (serviceBase != null)
                    {
                        // Only one instance per concrete type is kept unless the type carries
                        // MultipleServiceInstancesAttribute. The check compares against stored
                        // instances, which may be proxies whose type differs from the service
                        // type.
                        if (registeredServices.Any(registeredService => registeredService.GetType() ==
                                                                        serviceBase.GetType()) &&
                            service.GetType().GetCustomAttribute<MultipleServiceInstancesAttribute>() == null)
                        {
                            return;
                        }

                        var serviceImplementation = serviceBase as Service;

                        if (serviceImplementation != null)
                        {
                            var observerCallsAttribute = serviceImplementation.GetType()
                                                             .GetCustomAttributes(typeof(ObserveMethodCallsAttribute), true)
                                                             .OfType<ObserveMethodCallsAttribute>()
                                                             .FirstOrDefault();

                            if (observerCallsAttribute != null)
                            {
                                // From here on the proxy, not the service itself, is what gets
                                // registered, ordered and run.
                                serviceBase = CallObserverProxyService.CreateProxy
                                    (observerCallsAttribute.MaxCallDuration, this, serviceImplementation);
                            }

                            if (Diagnostic.DiagnosticConfiguration.MethodTracingConfiguration.Enabled
                             && !serviceImplementation.GetType()
                                                      .GetCustomAttributes(typeof(SuppressTracingAttribute), true)
                                                      .Any())

                            {
                                if (!serviceImplementation.GetType()
                                                          .GetInterfaces()
                                                          .Any(t => t.GetCustomAttributes(typeof(SuppressTracingAttribute), true)
                                                                     .Any()))
                                {
                                    // ReSharper disable once PossibleNullReferenceException
                                    if (new Regex(Diagnostic.DiagnosticConfiguration.MethodTracingConfiguration.NamespaceNamePattern)
                                           .IsMatch(serviceImplementation.GetType().Namespace ?? string.Empty) &&
                                        new Regex(Diagnostic.DiagnosticConfiguration.MethodTracingConfiguration.ClassNamePattern)
                                           .IsMatch(serviceImplementation.GetType().Name))
                                    {
                                        // Method tracing requires all of the following: tracing is
                                        // enabled, neither the class nor any of its interfaces
                                        // carries SuppressTracingAttribute, and both the namespace
                                        // and class name patterns match. A tracing proxy replaces
                                        // an observer proxy created above.
                                        serviceBase = MethodCallTracingProxyService.CreateProxy(this, serviceImplementation);
                                    }
                                }
                            }
                        }

                        var isIncluded = false;
                        var interfaces = serviceBase.GetImplementedFeatures()?
                                                    .Where(t => t != typeof(IService) && t != typeof(IFeature))
                                                 ?? new Type[0];

                        var interfacesToRegister = interfaces.ToArray();

                        foreach (var interfaceToRegister in interfacesToRegister)
                        {
                            if (!interfaceToRegister.IsInterface)
                            {
                                throw new Exception("Only interfaces can be registered.");
                            }

                            // The first registered provider of a feature wins. Later providers of
                            // the same interface do not replace it.
                            if (!featureImplementations.ContainsKey(interfaceToRegister))
                            {
                                featureImplementations[interfaceToRegister] = serviceBase;
                                isIncluded = true;
                            }
                        }

                        // A service implementing IMultiInstanceFeature is added even if
                        // its features are already provided by another service.
                        if (isIncluded || !interfacesToRegister.Any()
                                       || interfacesToRegister.Any(t => t == typeof(IMultiInstanceFeature)))
                        {
                            registeredServices.Add(serviceBase);
                            // ConstructInstance is called only for services that are actually
                            // kept, and only after they have been added.
                            serviceBase.ConstructInstance(this, InitialValueHandler);
                        }

                        return;
                    }
                }

                // A service registered as external is stored only as a lookup target. It never
                // enters registeredServices and is never stepped through run levels.
                if (isInternalService && service.GetType().IsInterface || !isInternalService)
                {
                    externalServices.Add(service);
                    var feature = isInternalService ? service.GetType() : typeof(TService);

                    // TService itself is added to the feature list, so a service registered as
                    // external can be found under the exact interface it was registered as.
                    foreach (var featureInterfaceType in feature.GetInterfaces()
                                                                .Union(new[] { typeof(TService) })
                                                                .ToArray()
                                                                .Where(si => si != typeof(IFeature) &&
                                                                             typeof(IFeature).IsAssignableFrom(si)))
                    {
                        if (!featureImplementations.ContainsKey(featureInterfaceType))
                        {
                            featureImplementations.Add(featureInterfaceType, service);
                        }
                    }

                    return;
                }

                throw new ArgumentException($"Can not register service of type {service.GetType()}");
            }
        }

        /// <summary>
        /// Returns the service instance of the provided feature type or null.
        /// </summary>
        /// <typeparam name="TFeature">The type of the feature of which the service instance is returned</typeparam>
        /// <param name="logWarningOnNotExisting">
        /// Indicates if a warning is to be logged if no service is found that provides the requested feature
        /// </param>
        /// <param name="externalService">Indicates that the feature shall be looked up on external services</param>
        /// <returns>null in the case a service that provides the feature can not be found</returns>
        [PublicAPI]
        [CanBeNull]
        public TFeature GetFeature<TFeature>(bool logWarningOnNotExisting = true, bool externalService = false)
        {
            lock (serviceAccess)
            {
                object mappedFeature;

                if (externalService)
                {
                    // External lookup ignores featureImplementations and returns the first
                    // external service assignable to TFeature, in registration order.
                    mappedFeature = externalServices.FirstOrDefault(es => es is TFeature);
                }
                else if (!featureImplementations.TryGetValue(typeof(TFeature), out mappedFeature) && logWarningOnNotExisting
                                                                                                  && typeof(TFeature) !=
                                                                                                  typeof(ILogger))
                {
                    mappedFeature = registeredServices.FirstOrDefault(s => s is TFeature);

                    if (mappedFeature == null)
                    {
                        logWarning
                        (
                            $"Failed to get reference to requested feature {typeof(TFeature).Name} at {new StackTrace()}");
                    }
                }
                else if (mappedFeature == null && typeof(TFeature) != typeof(ILogger))
                {
                    mappedFeature = registeredServices.FirstOrDefault(s => s is TFeature);
                }

                return (TFeature)mappedFeature;
            }
        }

        /// <summary>
        /// Returns all service instances providing the specified feature interface
        /// </summary>
        /// <typeparam name="TFeature">The type of the feature of which the service instance is returned</typeparam>
        /// <param name="includeExternalFeatures">Indicates if external features shall be considered too</param>
        /// <returns>The services providing the specified feature</returns>
        [PublicAPI]
        [NotNull]
        [ItemCanBeNull]
        public TFeature[] GetServices<TFeature>(bool includeExternalFeatures = false) where TFeature : IFeature
        {
            lock (serviceAccess)
            {
                var internalServices = registeredServices.OfType<TFeature>();
                var features = (includeExternalFeatures ? externalServices.OfType<TFeature>() : Array.Empty<TFeature>());

                // Union removes the duplicate when the same instance is both registered and
                // external.
                return internalServices.Union(features).ToArray();
            }
        }

        /// <summary>
        /// This method aborts the execution of all services in case the execution leaves the current run level.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public void AbortRunLevel()
        {
            logInfo($"Run level {CurrentRunLevel} aborted!");
            // This only sets a flag. The running loop notices it after the current service
            // returns.
            levelSucceeded = false;
        }

        /// <summary>
        /// This method runs the specified service(s) by stepping through their run levels until the specified run
        /// level is reached. The entire application lifecycle is handled by this method.
        /// </summary>
        /// <param name="endRunLevel">The run level up to which running the services shall be run</param>
        /// <returns>true if the service manager was able to execute the service cluster</returns>
        [PublicAPI]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "LocalVariableHidesMember")]
        public bool RunServices(RunLevel endRunLevel = RunLevel.Terminate)
        {
            // Monitor is re-entrant, so a service that calls RunServices again from inside
            // EnterRunLevel on the same thread gets in here. A call from another thread while a
            // run is in progress returns false at once and changes nothing.
            if (!Monitor.TryEnter(runAccess))
            {
                return false;
            }

            var result = true;

            try
            {
                lock (Instances)
                {
                    if (!Instances.Contains(this))
                    {
                        Instances.Add(this);
                    }
                }

                // The level advances here only if the level last entered equals the current one,
                // or if nothing has run yet. A cascading call made from inside a service while a
                // level is running therefore moves on to the next level in this same thread, and
                // the outer loop then continues from wherever the inner call stopped.
                if (CurrentRunLevel < endRunLevel
                 && // Any cascading run level request must run in the current execution thread.
                    (lastExecutedRunLevel == CurrentRunLevel || CurrentRunLevel == RunLevel.None))
                {
                    // For example, after an earlier RunServices(RunLevel.Startup) returned at
                    // Startup with success, the next call starts at Activate. If Startup had been
                    // aborted, the next call starts at Shutdown.
                    CurrentRunLevel = runLevelStateMachine[CurrentRunLevel][levelSucceeded];
                }

                while (CurrentRunLevel <= endRunLevel && CurrentRunLevel != RunLevel.Terminate)
                {
                    lastExecutedRunLevel = CurrentRunLevel;
                    LogDiagnostic(nameof(ServiceManager), $"Entering run level '{CurrentRunLevel}' ...");
                    // The flag is reset at the start of each level, so an abort affects only the
                    // level in which it happened, through the state machine's false branch.
                    levelSucceeded = true;
                    // Remote features are injected before the dependencies are calculated.
                    // Otherwise a required remote feature would have no provider, and dependency
                    // resolution would throw.
                    injectMissingRemoteFeatures();
                    var services = registeredServices.ToArray();
                    var serviceDependencies = calculateServiceDependencies(services);

                    // Dependencies and order are recalculated at every level, because required
                    // features and prerequisites are asked per run level. An exception thrown
                    // while resolving them is not caught per service. It reaches the outer catch
                    // instead, which marks the run as failed and rethrows.
                    foreach (var index in calculateOrderedServices(services, serviceDependencies).ToArray())
                    {
                        var service = services[index];

                        try
                        {
                            LogDiagnostic
                            (
                                nameof(ServiceManager),
                                $"Entering run level '{CurrentRunLevel}' for service {service.GetType().Name} ...");

                            service.EnterRunLevel(CurrentRunLevel, serviceDependencies[index]);

                            LogDiagnostic
                            (
                                nameof(ServiceManager),
                                $"Run level '{CurrentRunLevel}' reached for service {service.GetType().Name}.");
                        }
                        catch (Exception exception)
                        {
                            logError
                            (
                                $"Error while entering run level {CurrentRunLevel} on service {service.GetType().Name}: {exception.Message}");

                            LogDiagnostic
                            (
                                GetType().Name,
                                $"Error while entering run level {CurrentRunLevel} on service {service.GetType().Name}: {exception}");

                            // A single failing service ends the level for all of the remaining
                            // services and makes the whole call report false.
                            levelSucceeded = false;
                            result = false;
                            break;
                        }

                        // Set to false by AbortRunLevel, either from inside the service just
                        // called or from another thread. The remaining services at this level are
                        // skipped.
                        if (!levelSucceeded)
                        {
                            break;
                        }
                    }

                    // The loop stops right after running endRunLevel without choosing a successor,
                    // so a later call continues from the next level through the check above.
                    if (CurrentRunLevel >= endRunLevel)
                    {
                        break;
                    }

                    // On failure the table skips the rest of the way up. For example, a failure at
                    // Load goes to Exit, skipping Startup to Shutdown. A failure at Startup goes
                    // to Shutdown, and a failure at Activate goes to Deactivate.
                    CurrentRunLevel = runLevelStateMachine[CurrentRunLevel][levelSucceeded];
                }

                // Only a run that has reached Terminate leaves the active instance list. A partial
                // run stays listed so that it can be resumed.
                if (CurrentRunLevel == RunLevel.Terminate)
                {
                    lock (Instances)
                    {
                        Instances.Remove(this);
                    }
                }

                // Entries with LogLevel 1 or lower are treated as severe. If any exist, every
                // unhandled entry, not only the severe ones, is written through the panic logger.
                // Panic mode suppresses this so that the bootstrapping of that logger cannot
                // recurse.
                var IUnhandledLogEntriesCollector = GetFeature<IUnhandledLogEntriesCollector>(true);

                if (!isInPanicMode && IUnhandledLogEntriesCollector != null)
                {
                    // ReSharper disable once LoopCanBeConvertedToQuery
                    if (IUnhandledLogEntriesCollector.UnhandledLogEntries.Any
                            (logEntry => logEntry.LogLevel <= 1))
                    {
                        using (var panicLoggingService = new PanicLoggingService())
                        {
                            foreach (var logEntry in IUnhandledLogEntriesCollector.UnhandledLogEntries)
                            {
                                panicLoggingService.WriteLogEntry(logEntry);
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                result = false;
                throw;
            }
            finally
            {
                // Any failure, including a rethrown exception, sets exit code 16 when an
                // environment feature exists. The warning is suppressed because a missing
                // environment is acceptable here.
                if (result == false)
                {
                    var environmentService = GetFeature<IEnvironment>(false);

                    if (environmentService != null)
                    {
                        environmentService.ExitCode = 16;
                    }
                }

                // This must run on every path. Otherwise runAccess stays held and every later call
                // from another thread returns false.
                Monitor.Exit(runAccess);
            }
        }

        /// <summary>
        /// This method injects any feature instance for features that have been requested by services but remain
        /// unsatisfied at the time the missing features are determined.  
        /// </summary>
        private void injectMissingRemoteFeatures()
        {
            foreach (var service in registeredServices)
            {
                foreach (var feature in service.GetRequiredFeatures(CurrentRunLevel).ToArray())
                {
                    if (!featureImplementations.ContainsKey(feature))
                    {
                        if (feature.GetCustomAttribute(typeof(RemoteFeatureAttribute)) is RemoteFeatureAttribute
                                remoteFeatureAttribute)
                        {
                            remoteFeatureAttribute.InjectFeature(this, feature);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method determines the order in which the services are run at the current run level.
        /// Usually the services should be run in ascending order of their dependencies.
        /// However, some services have a graceful shutdown or cleanup phase that needs to run in inverted order.
        /// </summary>
        /// <param name="services">The services to be executed</param>
        /// <param name="serviceDependencies">The dependencies of each service.</param>
        /// <returns>The order in which the services shall be run</returns>
        private IEnumerable<int> calculateOrderedServices
            (IService[] services, Dictionary<int, List<IFeature>> serviceDependencies)
        {
            var result = new HashSet<int>();
            var atLeastOneWasAdded = true;
            var unresolvedServiceIndexes = new HashSet<int>();

            for (var index = 0; index < services.Length; index++)
            {
                unresolvedServiceIndexes.Add(index);
            }

            while (atLeastOneWasAdded && unresolvedServiceIndexes.Count > 0)
            {
                atLeastOneWasAdded = false;

                foreach (var serviceIndex in unresolvedServiceIndexes.ToArray())
                {
                    // A dependency counts as satisfied once its provider is already in the result,
                    // or when it is an external service, which has no run levels here. A
                    // dependency not found in services gives index -1, which is never in the
                    // result.
                    if (serviceDependencies[serviceIndex].Count != 0)
                    {
                        // Check if the dependencies of the
                        // current service are resolved.
                        if (!serviceDependencies[serviceIndex]
                                .All
                                (dependingService => result.Contains(getServiceIndex(services, dependingService))
                                                  || externalServices.Any
                                                         (externalService => externalService == dependingService)))
                        {
                            continue;
                        }
                    }

                    // This service is not dependent on other services or
                    // these other services have been executed before.
                    result.Add(serviceIndex);
                    unresolvedServiceIndexes.Remove(serviceIndex);
                    atLeastOneWasAdded = true;
                    // After each service is resolved, the scan restarts from the first unresolved
                    // index. A service that is ready and has a lower index is therefore always
                    // placed before a ready service with a higher index. If a whole pass adds
                    // nothing, the loop ends and the leftovers are reported as cyclic.
                    break;
                }
            }

            if (unresolvedServiceIndexes.Count > 0)
            {
                // Services can not be resolved. Build error message to show all loops.
                var message =
                    new StringBuilder
                        ($"Could not resolve cyclic dependencies at run level {CurrentRunLevel} for services:");

                message.AppendLine();

                try
                {
                    // This builds a matrix with one row per unresolved service and one column per
                    // distinct dependency, in order of first appearance. Rows can be shorter than
                    // the widest row, and missing cells print as '-'.
                    var allServices = new List<IFeature>();
                    var matrix = new List<List<bool>>();
                    var indexes = unresolvedServiceIndexes.ToList();

                    foreach (var index in indexes)
                    {
                        var dependencies = serviceDependencies[index];
                        var line = new List<bool>();

                        foreach (var dependency in dependencies)
                        {
                            var serviceIndex = allServices.IndexOf(dependency);

                            if (serviceIndex < 0)
                            {
                                serviceIndex = allServices.Count;
                                allServices.Add(dependency);
                            }

                            while (line.Count <= serviceIndex)
                            {
                                line.Add(false);
                            }

                            line[serviceIndex] = true;
                        }

                        matrix.Add(line);
                    }

                    // The column of the name is 2 characters wider than the longest unresolved
                    // service name, so the headers and rows line up.
                    var maxServiceIndentation = indexes.Select(s => services[s].GetType().Name.Length).Max() + 2;
                    var maxDependencyColumns = matrix.Select(row => row.Count).Max();

                    for (var serviceIndex = 0; serviceIndex < allServices.Count; serviceIndex++)
                    {
                        for (var i = 0; i < maxServiceIndentation; i++)
                        {
                            message.Append(' ');
                        }

                        for (var headlineIndex = 0; headlineIndex < serviceIndex; headlineIndex++)
                        {
                            message.Append("  | ");
                        }

                        message.Append("  ");
                        message.AppendLine(allServices[serviceIndex].GetType().Name);
                    }

                    for (var i = 0; i < maxServiceIndentation; i++)
                    {
                        message.Append(' ');
                    }

                    for (var serviceIndex = 0; serviceIndex < allServices.Count; serviceIndex++)
                    {
                        message.Append("  | ");
                    }

                    message.AppendLine();

                    for (var service = 0; service < indexes.Count; service++)
                    {
                        var serviceName = services[indexes[service]].GetType().Name;

                        while (serviceName.Length < maxServiceIndentation)
                        {
                            serviceName += " ";
                        }

                        message.Append(serviceName);

                        var dependencies = matrix[service];

                        for (var i = 0; i < maxDependencyColumns; i++)
                        {
                            message.Append($"| {(dependencies.Count > i && dependencies[i] ? 'X' : '-')} ");
                        }

                        message.AppendLine("|");
                    }
                }
                catch
                {
                    // If building the table fails, the message falls back to a plain
                    // comma-separated list of the unresolved types.
                    message.Append(string.Join(", ", unresolvedServiceIndexes.Select(s => services[s].GetType())) ?? "");
                }

                logError(message.ToString());
                throw new Exception(message.ToString());
            }

            // Up to and including Activate, services run in dependency order, with providers
            // first. From Run onwards the order is reversed, so a service is deactivated and shut
            // down before the services it depends on.
            return CurrentRunLevel <= RunLevel.Activate ? result : result.Reverse();
        }

        /// <summary>
        /// This method returns the index of the specified service
        /// </summary>
        /// <param name="services">The array of services</param>
        /// <param name="service">The service instance to be found</param>
        /// <returns>The index of the specified services</returns>
        private int getServiceIndex(IService[] services, IFeature service)
        {
            for (var index = 0; index < services.Length; index++)
            {
                if (services[index] == service)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// This method determines the services depending on the specified service required to execute the specified
        /// service.
        /// </summary>
        /// <param name="services">The services for which the dependencies shall be calculated</param>
        /// <returns>The services depending on the service instance provided as key in the dictionary</returns>
        private Dictionary<int, List<IFeature>> calculateServiceDependencies(IService[] services)
        {
            var result = new Dictionary<int, List<IFeature>>();

            for (var serviceIndex = 0; serviceIndex < services.Length; serviceIndex++)
            {
                var service = services[serviceIndex];

                if (!result.TryGetValue(serviceIndex, out var dependingServices))
                {
                    dependingServices = new List<IFeature>();
                    result.Add(serviceIndex, dependingServices);
                }

                var requiredFeatures = new List<Type>(service.GetRequiredFeatures(CurrentRunLevel));

                // Prerequisites add ordering edges for features that are not strictly required by
                // the service.
                if (service is IServicePreRequisites IServicePreRequisites)
                {
                    requiredFeatures = requiredFeatures.Union
                        (IServicePreRequisites.GetPreRequisiteServiceInterfaceTypes(CurrentRunLevel) ?? new Type[0])
                       .Distinct()
                       .ToList();
                }

                foreach (var requiredFeature in requiredFeatures)
                {
                    var dependingService = getDependingService(service, requiredFeature);
                    dependingServices.Add(dependingService);
                }

                if (service is IServicePostRequisites IServicePostRequisites)
                {
                    // Post-requisites invert the edge: the named service is made to depend on this
                    // service, so that this service runs before it at this level. Only providers
                    // that derive from Service are affected.
                    foreach (var requiredFeature in IServicePostRequisites.GetPostRequisiteServiceTypes(CurrentRunLevel)
                                                                       ?? new Type[0])
                    {
                        var serviceFeature = getDependingService(service, requiredFeature) as Service;

                        if (serviceFeature != null)
                        {
                            // Array.IndexOf compares by reference, so a provider replaced by a
                            // proxy may not be found in services.
                            var iService = Array.IndexOf(services, serviceFeature);

                            if (!result.TryGetValue(iService, out dependingServices))
                            {
                                dependingServices = new List<IFeature>();
                                result.Add(iService, dependingServices);
                            }

                            dependingServices.Add(service);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This method provides the service that provides the specified type of feature.
        /// </summary>
        /// <param name="service">The service for which the dependencies are to be determined</param>
        /// <param name="dependentInterfaceType">The type of the interface required by the specified service</param>
        /// <returns>The service providing the desired type of feature</returns>
        private IFeature getDependingService(IService service, Type dependentInterfaceType)
        {
            // Registered services are matched by the interfaces of their runtime type first. The
            // mapping is used only as a fallback, for example for external services. If neither
            // yields a provider, the run at this level fails with an exception.
            IFeature dependingService =
                registeredServices.FirstOrDefault(s => s.GetType().GetInterfaces().Contains(dependentInterfaceType));

            if (dependingService == null)
            {
                // Probably a service was added through the constructor
                if (!featureImplementations.TryGetValue(dependentInterfaceType, out var mapping)
                 || (dependingService = mapping as IFeature) == null)
                {
                    var error = $"{service.GetType()} required service {dependentInterfaceType} for runlevel {CurrentRunLevel} not found.";
                    logError(error);
                    throw new Exception(error);
                }
            }

            return dependingService;
        }

        /// <summary>
        /// This method logs a message to the ServiceManager diagnostic log.
        /// It should be used if the ServiceManager is to be debugged.
        /// </summary>
        /// <param name="source">The source of the log message</param>
        /// <param name="message">The diagnostic warning level message</param>
        [PublicAPI]
        public void LogDiagnostic([NotNull] string source, [NotNull] string message)
        {
            lock (LogAccess)
            {
                // Diagnostics are written only while they are globally enabled and Name is set. An
                // unnamed instance writes nothing.
                if (!Diagnostic.IsDiagnosticEnabled || string.IsNullOrEmpty(Name))
                {
                    return;
                }

                // ReSharper disable once EmptyGeneralCatchClause
                try
                {
                    // Because Name is non-empty at this point, it always becomes applicationName,
                    // and this also fixes the log file name on first use.
                    applicationName = Name
                                   ?? applicationName
                                   ?? AppDomain.CurrentDomain
                                               .FriendlyName
                                               .Replace(".exe", string.Empty)
                                               .Replace("welvanix.", string.Empty)
                                               .Replace("core.", string.Empty)
                                               .Replace("services.", string.Empty);

                    // The process id is read once and then cached. A value of -1 means it has not
                    // been read yet.
                    processId = processId >= 0 ? processId : Process.GetCurrentProcess().Id;

                    var prefix =
                        $"[{DateTime.Now:HH:mm:ss.fff}|{applicationName,-20}|{processId,5}|{Thread.CurrentThread.ManagedThreadId,5}|{Name,-20}|{CurrentRunLevel,-11}|{source,-40}] ";

                    var lines = message.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

                    // Continuation lines are indented by 122 spaces to line up under the message.
                    // The prefix is 1+12 for the time, 1+20, 1+5, 1+5, 1+20, 1+11 and 1+40 for the
                    // fields, plus "] ", which makes 122. A field longer than its width shifts
                    // this alignment.
                    message = lines.Length < 2
                        ? message
                        : string.Join(Environment.NewLine + $"{' ',122}", lines);

                    var finalMessage = prefix + message;

                    // The file path is fixed on the first write and reused afterwards. Unit-test
                    // runs write to a separate directory.
                    if (logFileName == null)
                    {
                        var directoryName = Path.Combine
                        (
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "MIVAVEL Service GmbH",
                            Diagnostic.IsUnitTesting ? "common_UnitTest" : "common", "diagnosticLog");

                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        logFileName = Path.Combine(directoryName, $"{applicationName}.{processId}.log");
                    }

                    // The diagnostic log must never disturb the run, so any I/O error is
                    // swallowed. The static lock serialises writes from all instances within this
                    // process.
                    File.AppendAllText(logFileName, finalMessage + Environment.NewLine);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }
            }
        }

        private void logError(string message)
        {
            // When no logger is registered, the message is dropped without an error.
            var logService = this.GetFeature<ILogger>(true);

            logService?.Error(GetType().Name, message);
        }

        private void logWarning(string message)
        {
            var logService = this.GetFeature<ILogger>(true);

            logService?.Warning(GetType().Name, message);
        }

        private void logInfo(string message)
        {
            var logService = this.GetFeature<ILogger>(true);

            logService?.Info(GetType().Name, message);
        }
    }
}
