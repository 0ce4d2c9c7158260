/*
 * Groups framework features into named sets that a host can pick from when assembling an
 * application. Each property is an expression-bodied getter that builds a fresh array of new
 * instances on every read, so no instance is shared between two reads or between two sets. Several
 * service types appear in more than one set, such as the environment, serializer, time, logging,
 * program id and certificate services. A host that combines sets therefore receives one separate
 * instance per listing. The sets hold no state and need no particular order of access.
 */
namespace welvanix.core.framework
{
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.plugins;
    using welvanix.core.framework.services.clone;
    using welvanix.core.framework.services.communication.messageBus;
    using welvanix.core.framework.services.communication.notify;
    using welvanix.core.framework.services.communication.rpc;
    using welvanix.core.framework.services.configuration;
    using welvanix.core.framework.services.environment;
    using welvanix.core.framework.services.expressions;
    using welvanix.core.framework.services.graphRelationCalculation;
    using welvanix.core.framework.services.io;
    using welvanix.core.framework.services.localization;
    using welvanix.core.framework.services.logging;
    using welvanix.core.framework.services.logging.local;
    using welvanix.core.framework.services.logging.local.bus;
    using welvanix.core.framework.services.program;
    using welvanix.core.framework.services.scripting;
    using welvanix.core.framework.services.security.authorities;
    using welvanix.core.framework.services.security.certificates;
    using welvanix.core.framework.services.security.credentials;
    using welvanix.core.framework.services.security.cyphering;
    using welvanix.core.framework.services.security.hashing;
    using welvanix.core.framework.services.security.impersonation;
    using welvanix.core.framework.services.security.keys;
    using welvanix.core.framework.services.security.tokenPrivileges;
    using welvanix.core.framework.services.serialization;
    using welvanix.core.framework.services.threads;
    using welvanix.core.framework.services.timer;

    /// <summary>
    /// A static class with no fields, so nothing is cached between reads and each property costs a
    /// full set of constructions.
    /// </summary>
    public static class FrameworkServiceClusters
    {

        /// <summary>
        /// The broadest set, with 38 entries ending in the storage plugin. It includes
        /// configuration, file system, serialization, time, hashing and cipher, token privilege,
        /// authority and impersonation, threading, expression, localization, clone and build
        /// information services. Because each read constructs every entry again, a caller should
        /// read it once and keep the array if it needs the same objects later. It overlaps with
        /// CommunicationServices, TimeServices, RemoteLoggingServices and
        /// ProcessApplicationServices, so combining it with them yields extra instances of the
        /// shared types.
        /// </summary>
        public static IFeature[] CommonApplicationServices => new IFeature[]
                                                              {
                                                                  new ConsoleService(),
                                                                  new CommandLineService(),
                                                                  new EnvironmentService(true),
                                                                  new ProgramIdService(),
                                                                  new LocalLoggerService(),
                                                                  new FileSystemService(),
                                                                  new JsonObjectSerializerService(),
                                                                  new ApplicationInfoService(),
                                                                  new ApplicationPathService(),
                                                                  new ApplicationConfigurationService(),
                                                                  new ApplicationConfigurationLoaderService(),
                                                                  new CommandLineService(),
                                                                  new CurrentTimeService(),
                                                                  new IntervalElapsedService(),
                                                                  new CipherService(),
                                                                  new HashingService(),
                                                                  new TokenPrivilegesService(),
                                                                  new WindowsAuthorityService(),
                                                                  new ThreadImpersonationService(),

                                                                  new GarbageCollectorService(),
                                                                  new ThreadChainService(),
                                                                  new ThreadPoolService(),
                                                                  new ThreadCreatorService(),
                                                                  new ThreadLoggingService(),
                                                                  new GraphRelationCalculationService(),
                                                                  new ExpressionEvaluator(),
                                                                  new ExpressionStandardVariablesService(),
                                                                  new CertificatesService(),
                                                                  new LanguageStringsService(),
                                                                  new CloneService(),
                                                                  new BuildInformationService(),
                                                                  new CoreLanguageStringResourceService(),

                                                                  new ProcessResourceInformationService(),
                                                                  new DomainCollectionService(),
                                                                  new DomainNameTranslationService(),
                                                                  new EnvironmentLogService(),
                                                                  new SerializedTypeRegistryService(),

                                                                  // Plugins
                                                                  new CoreStoragePlugin()
                                                              };

        /// <summary>
        /// Adds program and parent-process services on top of a program id service.
        /// ProgramIdService is also listed in CommonApplicationServices, so a host taking both sets
        /// gets two distinct ProgramIdService objects. The true passed to ProgramService is its
        /// only constructor argument here and is the same on every read.
        /// </summary>
        public static IFeature[] ProcessApplicationServices => new IFeature[]
                                                               {
                                                                   new ProgramIdService(),
                                                                   new ProgramService(true),
                                                                   new ParentProcessService()
                                                               };

        /// <summary>
        /// Bundles message bus registration, notification and current-message services with RPC
        /// services, and with key, certificate and TCP credential services. It carries its own
        /// environment, serializer and time services as well, built with the same arguments as in
        /// the other sets. This lets it be listed without CommonApplicationServices, but when both
        /// are listed those shared types appear twice. The 10 passed to RpcService is fixed here
        /// and cannot be changed through this property.
        /// </summary>
        public static IFeature[] CommunicationServices => new IFeature[]
                                                          {
                                                              new EnvironmentService(true),
                                                              new JsonObjectSerializerService(),

                                                              // Messaging and Bus
                                                              new MessageBusRegistrationService(),
                                                              new NotificationService(),
                                                              new CurrentMessageService(),

                                                              // RPC
                                                              new RpcService(10),
                                                              new RpcServiceRegistrationService(),
                                                              new RpcExternalReferenceRegistrationService(),

                                                              // Timer
                                                              new CurrentTimeService(),
                                                              new TimerService(true),
                                                              new IntervalElapsedService(),

                                                              // Security
                                                              new KeysProviderService(),
                                                              new CertificatesService(),
                                                              new TcpClientCredentialManagerService()
                                                          };

        /// <summary>
        /// Three entries: a local logger, exchange names and a logger that publishes to the bus.
        /// LocalLoggerService is also in CommonApplicationServices, so the two sets together yield
        /// two local logger instances.
        /// </summary>
        public static IFeature[] RemoteLoggingServices => new IFeature[]
                                                          {
                                                              new LocalLoggerService(),
                                                              new LoggingExchangeNamesService(),
                                                              new BusPublishingLoggerService()
                                                          };

        /// <summary>
        /// The same three time services, with the same constructor arguments, that
        /// CommunicationServices lists. A host that needs only timing can take these without the
        /// messaging and security entries.
        /// </summary>
        public static IFeature[] TimeServices => new IFeature[]
                                                 {
                                                     new CurrentTimeService(),
                                                     new TimerService(true),
                                                     new IntervalElapsedService()
                                                 };

        /// <summary>
        /// Pairs the script execution service with the PowerShell engine service. It is the only
        /// set that contains either of them, so scripting is available only to hosts that list this
        /// set explicitly.
        /// </summary>
        public static IFeature[] ScriptServices => new IFeature[]
                                                   {
                                                       new ScriptExecutionService(),
                                                       new PowerShellScriptEngineService()
                                                   };
    }
}
