/*
 * Resolves the account references passed to a scan task into account names while running under an
 * impersonated credential, then stores the resolved accounts and the unresolvable references
 * against the scan time. ExecuteTask resolves references in parallel and falls back to well-known
 * SID detection. Results go into two locked lists, which are written to account storage in batches
 * of 100. Progress lives in a named pipeline variable: updatePipelineStatus adds counts to it and
 * posts status messages, and its last returned value decides the closing messages. A run without
 * references only finalizes the read time, and only if a previous result exists.
 */
using welvanix.core.framework;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.scanner;

/// <summary>
/// Executes account scan tasks, filling the result value and task state that the task engine
/// supplies for each run.
/// </summary>
public sealed class AccountScanTaskExecutorService
    : TaskExecutorService<AccountScanTaskParameter, AccountScanTaskResult>
{

    /// <summary>
    /// Supplies the login type used for impersonation, read under the key loginTypes.accountScan.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    /// <summary>
    /// Maps a claim account reference to a claim id in getAccountReferenceClaimId.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IClaimCache claimCache;

    [InjectedService(RunLevel.Startup)]
    private ISystemStorage systemStorage;

    /// <summary>
    /// Receives resolved accounts, unresolvable references and the read-time finalization, each
    /// keyed by the parameter's ScanTime.
    /// </summary>
    [InjectedService(RunLevel.Startup)]
    private IAccountStorage accountStorage;

    /// <summary>
    /// Holds the progress variable and the status messages of the executing pipeline task.
    /// </summary>
    [InjectedService(RunLevel.Startup)]
    private ITaskPipelineStorage pipelineStorage;

    [InjectedService(RunLevel.Load)]
    private IAccountReferenceResolver accountReferenceResolver;

    [InjectedService(RunLevel.Load)]
    private IWellKnownAccountDetector wellKnownAccountDetector;

    [InjectedService(RunLevel.Load)]
    private IThreadCredentialImpersonation threadCredentialImpersonation;

    /// <summary>
    /// Identifier that ties this executor to its task type.
    /// </summary>
    public override string TaskTypeId
    {
        get
        {
            return "welvanix.scanner.account";
        }
    }

    protected override void ExecuteTask(
        TaskConfigurationData taskConfiguration,
        AccountScanTaskParameter parameter,
        AccountScanTaskResult previousValue,
        TaskResultData result,
        AccountScanTaskResult resultValue,
        ManualResetEvent cancelContextEvent,
        ManualResetEvent notLongerAliveTaskEvent,
        ManualResetEvent terminateTaskEngineEvent
        )
    {
        // A missing reference array ends the task at once. With a previous result, the scan counts
        // as done and its read time is finalized; without one, the task fails.
        if (parameter.AccountReferences == null)
        {
            if (previousValue == null)
            {
                result.TaskState = TaskStates.Failed;
            }
            else
            {
                result.TaskState = TaskStates.Succeeded;
                accountStorage.FinalizeReadTime(
                    parameter.ScanTime);
            }
            return;
        }
        // Adds zero to the progress variable, which only reads the current state and posts the
        // first status message before any reference is resolved.
        updatePipelineStatus(
            parameter,
            0);
        try
        {
            // Resolution and all storage writes run under the task's credential, with a login type
            // from configuration that defaults to Interactive. The impersonation ends with the
            // using block, before the result value is filled.
            using (threadCredentialImpersonation.Impersonate(
                parameter.CredentialId,
                LoginTypes.ToLoginType(
                    applicationConfiguration.GetValue(
                        "loginTypes.accountScan",
                        "Interactive")),
                true,
                true))
            {
                // Both lists are filled from worker threads and are therefore only touched under
                // their own lock.
                var updatedAccounts = new System.Collections.Generic.List<AccountData>();
                var unresolvedAccountReferences = new System.Collections.Generic.List<AccountReferenceData>();
                var stopwatch = Stopwatch.StartNew();
                // Counts references processed since the last progress flush, not the running
                // total.
                var processedAccountCount = 0;
                // Holds the last value returned by updatePipelineStatus. It stays null if every
                // call failed, and then the summary messages below are skipped.
                dynamic progress = null;
                Parallel.For(
                    0,
                    parameter.AccountReferences.Length,
                    index =>
                    {
                        var accountReference = parameter.AccountReferences[index];
                        var resolved = false;
                        try
                        {
                            AccountNameData accountNameData;
                            // IdentityNotMappedException is rethrown as is, so an unmapped
                            // identity never gets a well-known name; the outer catch then marks
                            // the reference unresolved.
                            try
                            {
                                accountNameData = accountReferenceResolver.ResolveToName(
                                    accountReference);
                            }
                            catch (System.Security.Principal.IdentityNotMappedException)
                            {
                                throw;
                            }
                            catch (Exception)
                            {
                                // Any other resolution failure can still be rescued by a
                                // well-known SID, which supplies a predefined name. Under unit
                                // testing, this fallback is skipped and the original exception is
                                // rethrown.
                                var wellKnownSidData = wellKnownAccountDetector.GetWellKnownSid(
                                    accountReference);
                                if (Diagnostic.IsUnitTesting
                                    || wellKnownSidData == null)
                                {
                                    throw;
                                }
                                accountNameData = new AccountNameData()
                                {
                                    PredefinedName = wellKnownSidData.Name,
                                };
                            }
                            // A null result from the resolver raises no error, but it still leaves
                            // the reference unresolved.
                            if (accountNameData != null)
                            {
                                // Global well-known accounts get claim id 0, and all others get
                                // their id from getAccountReferenceClaimId. Each account carries
                                // exactly its one source reference, which the history lookup below
                                // relies on.
                                var account = new AccountData()
                                {
                                    ScanId = parameter.ScanId,
                                    Name = accountNameData.Name,
                                    WellKnownName = accountNameData.PredefinedName,
                                    IsActive = true,
                                    ClaimId = !wellKnownAccountDetector.IsGlobalWellKnownAccount(accountReference)
                                        ? getAccountReferenceClaimId(accountReference)
                                        : 0,
                                    Type = 536879104,
                                    AccountReferences = new[] { accountReference },
                                    WhenDeleted = AccountData.AccountNotDeletedTime,
                                };
                                lock (updatedAccounts)
                                {
                                    updatedAccounts.Add(
                                        account);
                                }
                                resolved = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // An exception from any resolution step, including the claim lookup, ends
                        // up here and records the reference as unresolvable.
                        if (!resolved)
                        {
                            lock (unresolvedAccountReferences)
                            {
                                unresolvedAccountReferences.Add(
                                    accountReference);
                            }
                        }
                        // Interlocked.Increment returns the count including this reference, so
                        // accountCount is the number processed since the last flush as this thread
                        // sees it.
                        var accountCount = Interlocked.Increment(
                            ref processedAccountCount);
                        lock (stopwatch)
                        {
                            // About once every five seconds, one thread subtracts what it reports
                            // and pushes that amount to the pipeline. Increments made by other
                            // threads after accountCount was taken stay in the counter. Example:
                            // this thread increments to 41 and another then to 42, so 41 is
                            // reported and 1 remains for the next flush.
                            if (stopwatch.Elapsed.TotalSeconds > 5)
                            {
                                Interlocked.Add(
                                    ref processedAccountCount,
                                    -accountCount);
                                progress = updatePipelineStatus(
                                    parameter, 
                                    accountCount);
                                // Restarting only after a flush measures each interval from the
                                // last report.
                                stopwatch.Restart();
                            }
                        }
                    });
                // Flushes whatever remains in the counter, which no interval report covered.
                if (processedAccountCount > 0)
                {
                    progress = updatePipelineStatus(
                        parameter,
                        processedAccountCount);
                }
                // Reports how many references this task handled, how many remain open in the
                // progress variable, and its total. Example: a total of 1000 with 700 processed
                // and 300 handled here gives 300, 300, 1000.
                if (progress != null)
                {
                    pipelineStorage.SetExecutingTaskStatusMessage(
                        parameter.PipelineId,
                        parameter.PipelineTaskId,
                        LanguageStringExtension.ToLanguageString(
                            6903,
                            new object[]
                            {
                                updatedAccounts.Count + unresolvedAccountReferences.Count,
                                (long)progress.AccountReferenceCount - (long)progress.ProcessedAccountReferenceCount,
                                progress.AccountReferenceCount,
                            }));
                }
                // Looks up history ids for each account's single reference at this scan time; the
                // returned array is read by index against updatedAccounts.
                if (updatedAccounts.Count > 0)
                {
                    var accountIds = accountStorage.GetAccountHistoryIds(
                        parameter.ScanTime,
                        updatedAccounts
                            .Select(a => a.AccountReferences.First())
                            .ToArray());
                    // Walking backwards keeps the indices not yet checked valid after RemoveAt.
                    // Accounts with a positive id already exist for this scan time and are not
                    // added again.
                    for (var accountIndex = accountIds.Length - 1;
                        accountIndex >= 0;
                        accountIndex--)
                    {
                        if (accountIds[accountIndex] > 0)
                        {
                            updatedAccounts.RemoveAt(accountIndex);
                        }
                    }
                    // Writes accounts in batches of at most 100. Example: 250 accounts give
                    // batches of 100, 100 and 50.
                    for (var accountIndex = 0;
                        accountIndex < updatedAccounts.Count;
                        accountIndex += 100)
                    {
                        var accounts = new AccountData[Math.Min(100, updatedAccounts.Count - accountIndex)];
                        updatedAccounts.CopyTo(
                            accountIndex,
                            accounts,
                            0,
                            accounts.Length);
                        accountStorage.AddAccounts(
                            parameter.ScanTime,
                            accounts);
                    }
                }
                // Stores unresolvable references in the same way, in batches of at most 100.
                if (unresolvedAccountReferences.Count > 0)
                {
                    for (var accountReferenceIndex = 0;
                        accountReferenceIndex < unresolvedAccountReferences.Count;
                        accountReferenceIndex += 100)
                    {
                        var accountReferences = new AccountReferenceData[Math.Min(100, unresolvedAccountReferences.Count - accountReferenceIndex)];
                        unresolvedAccountReferences.CopyTo(
                            accountReferenceIndex,
                            accountReferences,
                            0,
                            accountReferences.Length);
                        accountStorage.AddUnresolvableAccounts(
                            parameter.ScanTime,
                            accountReferences);
                    }
                }
                // Once the processed count in the progress variable has reached its total, the
                // completion message replaces the progress message.
                if (progress != null
                    && (long)progress.AccountReferenceCount <= (long)progress.ProcessedAccountReferenceCount)
                {
                    pipelineStorage.SetExecutingTaskStatusMessage(
                        parameter.PipelineId,
                        parameter.PipelineTaskId,
                        LanguageStringExtension.ToLanguageString(
                            6904,
                            new object[]
                            {
                                (long)progress.ProcessedAccountReferenceCount,
                            }));
                }
            }
            // The result reports every reference as processed, unresolved ones included, because
            // those have been stored as unresolvable.
            resultValue.NotProcessedAccountReferences = Array.Empty<AccountReferenceData>();
            resultValue.ProgressVariableName = parameter.ProgressVariableName;
            resultValue.ProcessedAccountReferenceCount = parameter.AccountReferences.Length;
            result.TaskState = TaskStates.Succeeded;
        }
        catch (Exception exception)
        {
            // Any failure, including impersonation or storage errors, is logged with the full
            // exception and fails the task. Writes already made are not undone here.
            LogError(
                string.Format(
                    "Error while scanning accounts: {0}",
                    exception));
            result.TaskState = TaskStates.Failed;
        }
    }

    /// <summary>
    /// Adds lastIntervalProcessedAccountCount to the processed count in the pipeline variable,
    /// posts a progress message, and returns the new variable value, or null on any failure.
    /// </summary>
    private dynamic? updatePipelineStatus(
        AccountScanTaskParameter parameter,
        int lastIntervalProcessedAccountCount
        )
    {
        try
        {
            // Builds an expression that keeps AccountReferenceCount and adds the interval count to
            // ProcessedAccountReferenceCount. Example: for variable p and a count of 7, the
            // processed part reads p.ProcessedAccountReferenceCount + 7.
            dynamic statusVar = pipelineStorage.CalculatePipelineVariable(
                parameter.PipelineId,
                parameter.ProgressVariableName,
                "new('AccountReferenceCount', " + parameter.ProgressVariableName + ".AccountReferenceCount," +
                    $"             'ProcessedAccountReferenceCount', {parameter.ProgressVariableName}.ProcessedAccountReferenceCount + {lastIntervalProcessedAccountCount})");
            if (statusVar != null)
            {
                var accountCount = (long)statusVar.AccountReferenceCount;
                var processedAccountCount = (long)statusVar.ProcessedAccountReferenceCount;
                // The processed count is capped at the total for display, so concurrent overshoot
                // never shows more processed than exist.
                pipelineStorage.SetExecutingTaskStatusMessage(
                    parameter.PipelineId,
                    parameter.PipelineTaskId,
                    LanguageStringExtension.ToLanguageString(
                        6902,
                        new object[]
                        {
                            Math.Min(accountCount, processedAccountCount),
                            parameter.AccountReferenceCount,
                        }));
            }
            // A null value is returned as is, and the catch turns any exception into null, so
            // progress failures do not throw into ExecuteTask.
            return statusVar;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the claim id for a reference, or 0 when none can be determined.
    /// </summary>
    private int getAccountReferenceClaimId(
        AccountReferenceData accountReference
        )
    {
        // A positive claim id already on the reference is used without any lookup.
        if (accountReference.ClaimId > 0)
        {
            return accountReference.ClaimId;
        }
        // Otherwise converts the reference through the service manager; when no conversion is
        // possible, the claim id is 0.
        var claimAccountReference = accountReference.ToClaimAccountReference(
            ServiceManager);
        if (claimAccountReference == null)
        {
            return 0;
        }
        return claimCache.GetClaimId(
            claimAccountReference);
    }
}
