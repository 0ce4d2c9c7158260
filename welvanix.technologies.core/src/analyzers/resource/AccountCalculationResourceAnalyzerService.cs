/*
 * Builds account records from scanned resources of account object types and stores them in blocks.
 * Initialization prepares a context with configuration-derived settings and an expression
 * environment. Each resource is turned into an AccountData by evaluating configurable expressions
 * for its technology. The data is buffered in the context and flushed to accountStorage whenever
 * the block size is reached. Finishing flushes the remainder, rebuilds accounts that the storage
 * reports as removed for this scan by resolving their references, stores those and the
 * unresolvable references, and only then finalizes the read time. All settings are read under the
 * analyzer.account configuration path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.expressions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.analyzers.resource
{
    public sealed class AccountCalculationResourceAnalyzerService : ResourceAnalyzerService<AccountAnalyzerConfigurationData, AccountCalculationAnalysisContextData>
    {
        #region Constants
        public const string Id = "welvanix.analyzer.all.account";
        #endregion

        #region Private fields
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;
        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Startup)]
        private IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Startup)]
        private IAccountStorage accountStorage;
        [InjectedService(RunLevel.Load)]
        private IExpressionEvaluator expressionEvaluator;
        [InjectedService(RunLevel.Load)]
        private IAccountReferenceResolver accountReferenceResolver;
        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;
        #endregion

        #region Properties
        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;
        #endregion

        #region Protected methods
        protected sealed override AccountCalculationAnalysisContextData InitializeResourceAnalysis(SystemAnalysisTaskParameter parameter, AccountAnalyzerConfigurationData analyzerConfiguration)
        {
            // The block size is clamped to the range 100 to 5000: a configured 50 becomes 100,
            // 10000 becomes 5000, and an absent value gives 500.
            AccountCalculationAnalysisContextData analysisContext = new AccountCalculationAnalysisContextData
            {
                PipelineId = parameter.PipelineId,
                PipelineTaskId = parameter.PipelineTaskId,
                ScanId = parameter.ScanId,
                ReadTime = analyzerConfiguration.ReadTime,
                AccountCount = 0,
                Accounts = new List<AccountData>(),
                AccountBlockSize = Math.Max(100, Math.Min(5000, applicationConfiguration.GetValue<int>("analyzer.account.accountBlockSize", 500))),
                Environment = new ExpressionEvaluationEnvironment(ServiceManager).AddAccountAnalysisFunctions(ServiceManager)
            };
            // Child names under resourceAnalysis that parse as positive integers are treated as
            // technology ids, and their reference type lists are merged without duplicates. For
            // example, children "3", "abc" and "7", with technology 3 configured as [1] and
            // technology 7 unconfigured, give [1, 2]. With no children the array is empty.
            analysisContext.UniqueAccountReferenceTypes = applicationConfiguration.GetValuePathChildrenNames("analyzer.account.resourceAnalysis")
                .Select(name => int.TryParse(name, out int technologyId) ? technologyId : 0)
                .Where(v => v > 0)
                .Distinct()
                .Aggregate(new List<int>(), (list, technologyId) =>
                {
                    // A technology without its own list contributes the default types 1 and 2.
                    list.AddRange(applicationConfiguration.GetValues<int>($"analyzer.account.resourceAnalysis.{technologyId}.UniqueAccountReferenceTypes", new[] { 1, 2 }));
                    return list;
                }).Distinct()
                .ToArray();
            // "now" is fixed once here, so every expression evaluated during this run sees the
            // same time.
            analysisContext.Environment.SetVariableValue(new ExpressionVariableData("now", currentTime.GetCurrentUtcTime()));

            return analysisContext;
        }

        protected override QueryData GetResourceQuery(AccountAnalyzerConfigurationData analyzerConfiguration, AccountCalculationAnalysisContextData analysisContext)
        {
            // A set is used so that an object type reported by several connectors appears only
            // once in the query.
            HashSet<int> accountObjectTypes = new HashSet<int>();
            foreach (int technologyId in technologyConnectorRegistry.GetTechnologyIds())
            {
                accountObjectTypes.AddRange(technologyConnectorRegistry.GetTechnologyConnector(technologyId).ConfigurationConnector.GetAccountObjectTypes());
            }
            // One query covers the account object types of every registered technology connector.
            return new QueryData
            {
                Operation = 16,
                ObjectTypes = accountObjectTypes.ToArray()
            };
        }

        /// <summary>
        /// Each resource yields at most one buffered account, and nothing is returned as a result.
        /// The effect of a call is the account data added to the context and written to storage.
        /// </summary>
        protected override ResourceAnalysisResultData[] AnalyzeResource(SystemAnalysisTaskResult result, AccountAnalyzerConfigurationData analyzerConfiguration, AccountCalculationAnalysisContextData analysisContext, ResourceData parentResource, ResourceData resource)
        {
            List<AccountReferenceData> accountReferences = new List<AccountReferenceData>();
            try
            {
                // The child names under PropertyNameAccountReferenceTypes are the resource
                // property names to read. They are fetched once per technology id and then taken
                // from the context cache.
                foreach (string accountReferencePropertyName in analysisContext.AccountReferencePropertyNames.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValuePathChildrenNames($"analyzer.account.resourceAnalysis.{tid}." + "PropertyNameAccountReferenceTypes")))
                {
                    string accountReferenceId = resource.Properties.GetValue(accountReferencePropertyName);
                    // Properties that are missing or empty produce no reference.
                    if (!string.IsNullOrEmpty(accountReferenceId))
                    {
                        // The reference type is read from the key that ends with the property
                        // name, such as
                        // analyzer.account.resourceAnalysis.5.PropertyNameAccountReferenceTypes.<property>
                        // for technology 5. The type defaults to 0 when that key is not set.
                        AccountReferenceData accountReference = new AccountReferenceData
                        {
                            Id = accountReferenceId,
                            Type = applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{resource.TechnologyId}." + "PropertyNameAccountReferenceTypes" + "." + accountReferencePropertyName, 0),
                            ClaimId = resource.ClaimId
                        };
                        accountReferences.Add(accountReference);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so a failure while collecting references
                // aborts this resource's analysis, unlike failures in the block below.
                Console.WriteLine(ex);
                throw;
            }
            try
            {
                // Each expression is read once per technology id and cached in the context, and
                // the defaults apply when a technology does not configure its own. The default
                // name prefixes the claim name and a backslash when the claim name is not empty,
                // then takes the first non-null of several name properties.
                string accountNameExpression = analysisContext.AccountNameExpressions.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{tid}." + "AccountNameExpression", "(set('claimName', (getClaimName(resource.ClaimId) ?? '')).Length > 0 ? claimName + '\\\\' : '') + (getPropertyString(resource, 'cn', false) ?? getPropertyString(resource, 'displayName', false) ?? getPropertyString(resource, 'name', false) ?? getPropertyString(resource, 'userPrincipalName', false) ?? getPropertyString(resource, 'sAMAccountName', false) ?? getPropertyString(resource, 'objectSid', false))"));
                string groupAccountFlagsExpression = analysisContext.GroupAccountFlagsExpressions.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{tid}." + "GroupAccountFlagsExpression", "getPropertyInt(resource, 'groupType') ?? 0"));
                string userAccountFlagsExpression = analysisContext.UserAccountFlagsExpressions.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{tid}." + "UserAccountFlagsExpression", "getPropertyInt(resource, 'userAccountControl') ?? 0"));
                string groupIsActiveExpression = analysisContext.GroupIsActiveExpressions.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{tid}." + "GroupIsActiveExpression", "true"));
                string userIsActiveExpression = analysisContext.UserIsActiveExpressions.GetOrAdd(resource.TechnologyId, tid => applicationConfiguration.GetValue($"analyzer.account.resourceAnalysis.{tid}." + "UserIsActiveExpression", "((getPropertyInt(resource, 'accountFlags') ?? 0) & 18) = 0"));

                // The expressions refer to the resource through this variable, so it must be set
                // before they are evaluated. It is overwritten for every resource on the shared
                // environment.
                analysisContext.Environment.SetVariableValue(new ExpressionVariableData("resource", resource));
                string accountName = expressionEvaluator.Evaluate<string>(accountNameExpression, analysisContext.Environment);
                // When the object type matches the 536871424 constant under ObjectTypes.IsTypeOf,
                // the Group expressions are used; otherwise the User expressions are used. The
                // same test chooses the activity expression below.
                int accountFlags = ObjectTypes.IsTypeOf(resource.ObjectType, 536871424) ? expressionEvaluator.Evaluate<int>(groupAccountFlagsExpression, analysisContext.Environment) : expressionEvaluator.Evaluate<int>(userAccountFlagsExpression, analysisContext.Environment);
                bool isActive = ObjectTypes.IsTypeOf(resource.ObjectType, 536871424) ? expressionEvaluator.Evaluate<bool>(groupIsActiveExpression, analysisContext.Environment) : expressionEvaluator.Evaluate<bool>(userIsActiveExpression, analysisContext.Environment);

                // Type keeps only the ObjectType bits that are set in the 536880896 mask.
                // Properties refers to the resource's own property collection rather than a copy
                // made here.
                AccountData account = new AccountData
                {
                    ScanId = resource.ScanId,
                    ResourceId = resource.ResourceId,
                    ResourceReferenceId = resource.ResourceReferenceId,
                    Name = accountName,
                    Type = resource.ObjectType & 536880896,
                    TechnologyId = resource.TechnologyId,
                    ClaimId = resource.ClaimId,
                    Flags = accountFlags,
                    Properties = resource.Properties,
                    AccountReferences = accountReferences.ToArray(),
                    IsActive = isActive,
                    WhenDeleted = AccountData.AccountNotDeletedTime
                };
                analysisContext.Accounts.Add(account);

                // When the buffer reaches the block size, it is written and emptied, which keeps
                // memory bounded. For example, with a block size of 500, storage is called after
                // the 500th, 1000th and later buffered accounts.
                if (analysisContext.Accounts.Count >= analysisContext.AccountBlockSize)
                {
                    accountStorage.AddAccounts(analysisContext.ReadTime, analysisContext.Accounts.ToArray(), analysisContext.UniqueAccountReferenceTypes);
                    analysisContext.Accounts.Clear();
                }
            }
            catch (Exception)
            {
                //Swallow. The resource may not have name expression evaluated to non null string or there was an error during storing.
            }
            // The base class receives null, because the accounts are delivered through storage.
            return null;
        }

        /// <summary>
        /// The order matters: scanned accounts still in the buffer are stored first, because
        /// addRemovedAccounts appends rebuilt accounts to the same buffer. Those are then stored in
        /// a single further call, and the read time is finalized only after every write.
        /// </summary>
        protected override void FinishResourceAnalysis(AccountAnalyzerConfigurationData analyzerConfiguration, AccountCalculationAnalysisContextData analysisContext)
        {
            if (analysisContext.Accounts.Count > 0)
            {
                accountStorage.AddAccounts(analysisContext.ReadTime, analysisContext.Accounts.ToArray(), analysisContext.UniqueAccountReferenceTypes);
                analysisContext.Accounts.Clear();
            }

            // Now need to create AccountData for removed accounts
            addRemovedAccounts(analysisContext);

            if (analysisContext.Accounts.Count > 0)
            {
                accountStorage.AddAccounts(analysisContext.ReadTime, analysisContext.Accounts.ToArray(), analysisContext.UniqueAccountReferenceTypes);
                analysisContext.Accounts.Clear();
            }

            accountStorage.FinalizeReadTime(analysisContext.ReadTime);
        }

        /// <summary>
        /// Loads every account the storage reports as removed for this scan, then tries to resolve
        /// a name for each one through its references. Resolved accounts are appended to
        /// analysisContext.Accounts for the caller to store, while unresolvable references are
        /// stored in blocks here.
        /// </summary>
        private void addRemovedAccounts(AccountCalculationAnalysisContextData analysisContext)
        {
            taskPipelineStorage.SetExecutingTaskStatusMessage(analysisContext.PipelineId, analysisContext.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllAnalyzerAccountsDetectingRemovedAccountsStart.ToLanguageString());

            List<AccountData> removedAccounts = new List<AccountData>();
            Stopwatch sw = Stopwatch.StartNew();
            // The query callback receives each query id, and every returned item is collected in
            // memory before resolution starts.
            ServiceManager.ProcessQueryStorageData<AccountData>(queryId => accountStorage.QueryRemovedScanAccounts(analysisContext.ScanId, queryId), item =>
            {
                removedAccounts.Add(item);
                // Progress messages are throttled to at most one every 5000 ms. The same stopwatch
                // also paces the resolution loop below.
                if (sw.ElapsedMilliseconds >= 5000)
                {
                    taskPipelineStorage.SetExecutingTaskStatusMessage(analysisContext.PipelineId, analysisContext.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllAnalyzerAccountsDetectingRemovedAccountsResult.ToLanguageString(removedAccounts.Count));
                    sw.Restart();
                }
            });

            int processedCount = 0;
            int didNotResolveCount = 0;
            List<AccountReferenceData> didNotResolveAccounts = new List<AccountReferenceData>();
            foreach (AccountData removedAccount in removedAccounts)
            {
                AccountNameData knownAccountName = null;
                // References are tried in order, and the first one that resolves to a non-null
                // name wins. An exception from the resolver only moves on to the next reference.
                foreach (AccountReferenceData accountReference in removedAccount.AccountReferences)
                {
                    try
                    {
                        knownAccountName = accountReferenceResolver.ResolveToName(accountReference);
                        if (knownAccountName != null)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // Swallow
                    }
                }
                if (knownAccountName == null)
                {
                    // A single reference is recorded per unresolved account: the first of type 1,
                    // otherwise the first of type 2, otherwise the first of any type.
                    didNotResolveAccounts.Add(removedAccount.AccountReferences.FirstOrDefault(ar => ar.Type == 1)
                                              ?? removedAccount.AccountReferences.FirstOrDefault(ar => ar.Type == 2)
                                              ?? removedAccount.AccountReferences.FirstOrDefault());
                    didNotResolveCount++;
                    // Unresolvable references are written in blocks of AccountBlockSize, using the
                    // same threshold as the account buffer.
                    if (didNotResolveAccounts.Count >= analysisContext.AccountBlockSize)
                    {
                        accountStorage.AddUnresolvableAccounts(analysisContext.ReadTime, didNotResolveAccounts.ToArray());
                        didNotResolveAccounts.Clear();
                    }
                }
                else
                {
                    // The rebuilt account takes its name and well-known name from the resolver,
                    // keeps the removed account's references, claim and type, and gets empty
                    // relations and properties.
                    AccountData account = new AccountData
                    {
                        ScanId = analysisContext.ScanId,
                        Name = knownAccountName.Name,
                        WellKnownName = knownAccountName.PredefinedName,
                        AccountReferences = removedAccount.AccountReferences,
                        MemberOfRelations = Array.Empty<AccountRelationData>(),
                        MemberRelations = Array.Empty<AccountRelationData>(),
                        Properties = Array.Empty<PropertyData>(),
                        ClaimId = removedAccount.ClaimId,
                        Type = removedAccount.Type,
                        WhenDeleted = AccountData.AccountNotDeletedTime
                    };

                    analysisContext.Accounts.Add(account);
                }
                processedCount++;
                if (sw.ElapsedMilliseconds >= 5000)
                {
                    // The percentage uses integer division: 250 processed of 1000 gives 25.
                    // removedAccounts.Count is at least 1 inside this loop.
                    taskPipelineStorage.SetExecutingTaskStatusMessage(analysisContext.PipelineId, analysisContext.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllAnalyzerAccountsAnalyzingRemovedAccountsProgress.ToLanguageString((processedCount * 100) / removedAccounts.Count, didNotResolveCount));
                    sw.Restart();
                }
            }
            // Any references left over after the loop, fewer than one block, are written here.
            if (didNotResolveAccounts.Count > 0)
            {
                accountStorage.AddUnresolvableAccounts(analysisContext.ReadTime, didNotResolveAccounts.ToArray());
                didNotResolveAccounts.Clear();
            }
        }
        #endregion
    }
}
