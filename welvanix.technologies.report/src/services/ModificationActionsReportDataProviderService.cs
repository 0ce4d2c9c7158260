/*
 * Builds the data model for a report about one modification run: it reads the run's statistics
 * and, when the number of actions is small enough, the per-action documentation records. The
 * records arrive through a queue receiver keyed by a fresh id that is also passed to the storage
 * query. Account, comment, culture, access-right categories and system entry points are then
 * loaded. Everything is projected into an anonymous object with localized action, explanation and
 * result texts. If building that object throws, the collected inputs are logged as indented JSON
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services.communication.stream;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.report.data;
using welvanix.technologies.report.extensions;
using Newtonsoft.Json;

namespace welvanix.technologies.report.services;

/// <summary>
/// Report data provider that assembles modification statistics, action documentation and localized
/// texts into one content object.
/// </summary>
public sealed class ModificationActionsReportDataProviderService : ReportDataProviderService
{
    /// <summary>
    /// These injected fields are nullable and are dereferenced with "!" below, so GetContentData
    /// relies on injection having filled them before it is called.
    /// </summary>
    [InjectedService(RunLevel.Activate)] private IUserManagementStorage? userManagementStorage;
    [InjectedService(RunLevel.Activate)] private IDocumentationReadStorage? documentationReadStorage;
    [InjectedService(RunLevel.Activate)] private ISystemStorage? systemStorage;
    [InjectedService(RunLevel.Activate)] private IAnalyzerInformationRegistry? analyzerInformationRegistry;
    [InjectedService(RunLevel.Activate)] private ILanguageStrings? languageStrings;
    [InjectedService(RunLevel.Activate)] private ICurrentTime? currentTime;
    [InjectedService(RunLevel.Activate)] private IAccessRightCategoryStorage? accessRightCategoryStorage;
    [InjectedService(RunLevel.Activate)] private IApplicationConfiguration? applicationConfiguration;

    /// <summary>
    /// Report type key this provider answers to.
    /// </summary>
    public override string ReportType => "modificationActions";
    /// <summary>
    /// Returns a single ReportContentData whose ContentData is an anonymous object; several lookups
    /// run eagerly while it is being built.
    /// </summary>
    public override ReportContentData GetContentData(ReportConfigurationData reportConfiguration)
    {
        // The same id names the receiver's queue and is passed to QueryModifyDocumentations, which
        // ties the query's results to this receiver.
        var queueId = Guid.NewGuid();
        // Name matching uses string.Equals, so it is case-sensitive, and only the first property
        // named "ModificationId" is used.
        var modificationIdProperty = reportConfiguration.Properties.FirstOrDefault(pv => pv.Name.Equals("ModificationId"));
        // A missing property falls back to "0". If the property exists but has no values, First()
        // throws.
        var modificationIdString = modificationIdProperty?.Values.First() ?? "0";
        // int.Parse runs outside the try block, so a non-numeric id throws without the diagnostic
        // logging below.
        var modificationId = int.Parse(modificationIdString);
        // Only positive ids are looked up in storage; zero or negative ids get a freshly
        // constructed statistic instead.
        var modificationStatistic = modificationId > 0
                                        ? documentationReadStorage!.GetModificationExecutionStatistic(modificationId)
                                        : new ModificationStatisticData();
        var modifyDocumentations = new List<ModifyDocumentationData>();
        // -1 marks "no comment id taken yet"; the loop below keeps the comment id of the first
        // record read.
        long userCommentId = -1;
        // The configured limit defaults to 100 and a report parameter can override it. For
        // example, a parameter of 500 allows fetching up to 500 actions.
        var maxResultCount = applicationConfiguration!.GetValue("reports.maxResultCounts.modifyResults", 100);
        maxResultCount = reportConfiguration.GetParameterValue("welvanix.report.maxResultCount", maxResultCount);
        // Documentation is fetched only when the total action count is between 1 and the limit.
        // For example, 60 successes plus 50 errors gives 110, which exceeds the default 100, so
        // the list stays empty while the summary statistics are still reported.
        if ((modificationStatistic.SuccessActionCount + modificationStatistic.ErrorActionCount > 0) &&
            (modificationStatistic.SuccessActionCount + modificationStatistic.ErrorActionCount <= maxResultCount))
        {
            // The query filters on equality of ModificationId with the id parsed above.
            var query = new StorageQueryData
            {
                Query = new QueryData
                {
                    Name = "ModificationId",
                    Operation = QueryData.ValueEqualOperation,
                    Value = modificationId.ToString(),
                },
            };
            // The receiver is opened before the query is issued and is disposed by the using block
            // whether or not reading succeeds.
            using (var teamReceiver = new QueueReceiverStream<ModifyDocumentationData>(this.ServiceManager!, queueId.ToString(), 120))
            {
                // Records are read only if the storage accepts the query; otherwise the list stays
                // empty.
                if (this.documentationReadStorage!.QueryModifyDocumentations(query, queueId))
                {
                    // Reads until the receiver reports no further item; records are kept in
                    // arrival order.
                    while (teamReceiver.Read(out var modifyDocumentation))
                    {
                        modifyDocumentations.Add(modifyDocumentation);
                        // Only the first record sets the comment id, so comment ids on later
                        // records are ignored.
                        if (userCommentId < 0)
                        {
                            userCommentId = modifyDocumentation.UserCommentId;
                        }
                    }
                }
            }
        }
        var account = this.userManagementStorage!.GetAccount(reportConfiguration.AuthorUserId);
        // The comment is read only for ids greater than zero, so both the -1 sentinel and a stored
        // 0 yield no comment.
        var comment = userCommentId > 0 ? this.documentationReadStorage!.ReadComment(userCommentId) : null;
        // An unknown culture name makes GetCultureInfo throw before the try block is reached.
        var cultureInfo = CultureInfo.GetCultureInfo(reportConfiguration.CultureName);
        var accessRightCategories = this.accessRightCategoryStorage!.GetAccessRightCategories();
        // The entry point ids are deduplicated through a HashSet before the lookup. The resulting
        // dictionary is keyed by Id and is indexed directly when the content is built.
        var systemEntryPoints = this.systemStorage!.GetSystemEntryPoints(modificationStatistic.SystemEntryPointStatistics
                                                                                               .Select(seps => seps.SystemEntryPointId)
                                                                                               .ToHashSet().ToArray())
                                          .ToDictionary(sep => sep.Id, sep => sep);
        var collectedAccessRightCategories = accessRightCategories.ToDictionary(arc => arc.Name, arc => arc);
        // Sorting happens in place after the name dictionary is built. Both the
        // AccessRightCategories array and the Id mapping in the content therefore use the
        // DisplayOrder order.
        Array.Sort(accessRightCategories, (c1, c2) => c1.DisplayOrder.CompareTo(c2.DisplayOrder));
        // Everything inside this block is materialized with ToArray, so lookup failures during
        // projection surface here and reach the catch.
        try
        {
            // In the content, an entry point is shown by its Name, or by its Uri when the Name is
            // empty. Each analyzer key is resolved to the first registry entry. A finished action
            // whose result code has no message uses the message stored under int.MaxValue. An
            // unfinished action shows "<postponed>". The user shows "<user unknown>" when the
            // account exists but has no name, and "null <user unknown>" when there is no account.
            return new ReportContentData
            {
                ContentData = new
                              {
                                  Report = reportConfiguration,
                                  Document = new
                                             {
                                                 Title = reportConfiguration.Title,
                                                 User = account != null ? account.AccountInformation.Name ?? "<user unknown>" : "null <user unknown>",
                                                 DateTime = this.currentTime!.GetCurrentUtcTime(),
                                                 Comment = comment?.Comment ?? string.Empty,
                                                 MaximumResultCount = maxResultCount,
                                             },
                                  AccessRightCategories = accessRightCategories,
                                  CategoriesMapping = accessRightCategories.ToDictionary(c => c.Id, c => c),
                                  ModificationSummary = modificationStatistic,
                                  SystemEntryPoints = modificationStatistic
                                                      .SystemEntryPointStatistics.Select(seps => new
                                                                                                 {
                                                                                                     SystemEntryPoint = !string.IsNullOrEmpty(systemEntryPoints[seps.SystemEntryPointId].Name)
                                                                                                                            ? systemEntryPoints[seps.SystemEntryPointId].Name
                                                                                                                            : systemEntryPoints[seps.SystemEntryPointId].Uri,
                                                                                                     TechnologyId = systemEntryPoints[seps.SystemEntryPointId].TechnologyId,
                                                                                                     AnalyzerResults = seps.AnalyzerResultCodeStatistics.Select(kvp => new
                                                                                                                                                                        {
                                                                                                                                                                            AnalyzerInformationData = this.analyzerInformationRegistry!
                                                                                                                                                                                                          .GetAnalyzersInformation(new[] { kvp.Key })
                                                                                                                                                                                                          .First(),
                                                                                                                                                                            ResultCodeStatistics = kvp.Value,
                                                                                                                                                                        }).ToArray(),
                                                                                                 })
                                                      .ToArray(),
                                  ModificationDocumentations = modifyDocumentations.Select(md => new
                                                                                                 {
                                                                                                     LocationUri = md.ModifyResult.ObjectUri,
                                                                                                     ActionLanguageString = this.languageStrings!.GetLanguageString(
                                                                                                         ModifyActionIds.ActionLanguageResourceIds[md.ModifyAction.ActionId].ToLanguageString(),
                                                                                                         cultureInfo),
                                                                                                     Explanations = md.ModifyAction.Explanations!.Select(lsd =>
                                                                                                     {
                                                                                                         // The explanation text is returned when the lookup
                                                                                                         // is non-null; null results and empty strings are
                                                                                                         // dropped afterwards, and the rest are sorted
                                                                                                         // alphabetically.
                                                                                                         var text = this.languageStrings!.GetLanguageString(lsd, cultureInfo);
                                                                                                         return text == null
                                                                                                             ? null
                                                                                                             : this.languageStrings!.GetLanguageString(lsd, cultureInfo);
                                                                                                     })
                                                                                                                      .Where(exp => !string.IsNullOrEmpty(exp))
                                                                                                                      .OrderBy(exp => exp)
                                                                                                                      .ToArray(),
                                                                                                     ResultState = md.ModifyResult.IsFinished
                                                                                                                       ? ModifyResultCodes.ResultCodeMessages.TryGetValue(md.ModifyResult.ResultCode, out var ls)
                                                                                                                             ? ls
                                                                                                                             : ModifyResultCodes.ResultCodeMessages[int.MaxValue]
                                                                                                                       : "<postponed>".ToLanguageString(),
                                                                                                     Documentation = md,
                                                                                                 }).ToArray(),
                              },
            };
        }
        catch
        {
            // The inputs are logged one per entry in a fixed order: documentations, statistic,
            // entry points, account, comment, culture. A null account or comment serializes as
            // JSON null.
            this.LogError(JsonConvert.SerializeObject(modifyDocumentations, Formatting.Indented));
            this.LogError(JsonConvert.SerializeObject(modificationStatistic, Formatting.Indented));
            this.LogError(JsonConvert.SerializeObject(systemEntryPoints, Formatting.Indented));
            this.LogError(JsonConvert.SerializeObject(account, Formatting.Indented));
            this.LogError(JsonConvert.SerializeObject(comment, Formatting.Indented));
            this.LogError(JsonConvert.SerializeObject(cultureInfo, Formatting.Indented));
            // The bare rethrow keeps the original exception and its stack trace for the caller.
            throw;
        }
    }
}
