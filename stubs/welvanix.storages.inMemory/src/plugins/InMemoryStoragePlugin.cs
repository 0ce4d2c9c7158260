// Stand-in for SQL Server: the storage plugin that serves the storages from memory when no SQL Server is configured,
// in place of the MS-SQL storage plugins of parts 019, 028 and 029 (the licence storage is none of them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.database;
using welvanix.core.framework.services.scripting;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.core.framework.services.uniqueIds;
using welvanix.storages.inMemory.services;
using welvanix.storages.inMemory.services.reports;
using welvanix.storages.inMemory.services.technologies;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services.analysis;

namespace welvanix.storages.inMemory.plugins
{
    /// <summary>
    /// Ranked after the MS-SQL plugins. SQL Server counts as configured when the installation holds the MS-SQL settings
    /// (etc/welvanix.mssql.config.json beside the programs, from which the base-configuration service takes them); then
    /// this plugin adds nothing. Else it takes out the MS-SQL services, the database services and every other provider of
    /// a storage it serves, and serves its own.
    /// </summary>
    public sealed class InMemoryStoragePlugin : Service, IStoragePlugin
    {
        public const string MsSqlConfigurationFileName = "welvanix.mssql.config.json";

        public int InitializationRank => 2000;

        public static bool IsSqlServerConfigured =>
            File.Exists(Path.Combine(Path.GetDirectoryName(typeof(ServiceManager).Assembly.Location), "etc", MsSqlConfigurationFileName));

        public Service[] GetPluginServices(List<IFeature> services)
        {
            if (IsSqlServerConfigured)
                return Array.Empty<Service>();

            var claimStorage = new InMemoryClaimStorageService();
            var accountStorage = new InMemoryAccountStorageService();
            var analysisStorage = new InMemoryAnalysisStorageService();
            var modificationStorage = new InMemoryModificationStorageService(analysisStorage);
            var documentationStorage = new InMemoryDocumentationStorageService(modificationStorage);
            analysisStorage.IsModifyActionFinished = documentationStorage.IsFinished;
            var result = new List<Service>
            {
                claimStorage,
                new ClaimCacheService(claimStorage),
                new InMemoryCredentialStorageService(),
                new InMemoryConfigurationStorageService(),
                new InMemoryScriptResultStorageService(),
                new InMemoryUniqueIdBlockStorageService(),
                new InMemoryTaskAgentStorageService(),
                new InMemoryTaskConfigurationStorageService(),
                new InMemoryTaskPipelineStorageService(),
                new InMemoryUserManagementStorageService(),
                new InMemoryUserSessionStorageService(),

                new InMemorySystemStorageService(),
                new InMemoryTechnologyStorageService(),
                new InMemoryAccessRightCategoryStorageService(),
                new InMemoryReviewSystemStorageService(),
                new InMemoryAnalyzerStorageService(),
                new InMemoryResourceStorageService(accountStorage),
                accountStorage,
                new AccountStorageService(accountStorage, true),
                analysisStorage,
                modificationStorage,
                documentationStorage,
                new InMemoryReportStorageService()
            };

            var features = new HashSet<Type>(result.SelectMany(service => service.GetImplementedFeatures()).Where(type => type != typeof(IService)));
            services.RemoveAll(service => service.GetType().Assembly.GetName().Name.EndsWith(".mssql", StringComparison.OrdinalIgnoreCase)
                || service.GetType().Namespace == typeof(DataBaseSchemaManagerService).Namespace
                || service.GetType().GetInterfaces().Any(type => type.Namespace == typeof(IDataBaseCommandExecution).Namespace || features.Contains(type)));

            // The services the MS-SQL plugins bring along that the storages here use too.
            if (!services.Any(service => service is IUniqueIdProvider))
                result.Add(new UniqueIdProviderService());
            if (!services.Any(service => service is IExecutionPlan))
                result.Add(new ExecutionPlanService());
            if (!services.Any(service => service is IAccountCache))
                result.AddRange(new Service[] { new AccountCacheService(), new AccountReferenceResolverService(), new NameToSidAccountReferenceTypeResolverService() });
            return result.ToArray();
        }

        /// <summary>The modification storage reads the licence's cap from the licence storage, which another program serves.</summary>
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            if (!IsSqlServerConfigured && serviceManager.GetFeature<ILicenseStorage>(false, true) == null)
                serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ILicenseStorage>("welvanix.services.storage.license");
        }
    }
}
