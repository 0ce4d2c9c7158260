/*
 * Checks and prepares the "welvanix.clean.mars" tool, which takes a minimum access right category
 * and a set of minimum authorized account references. The category ID may arrive as a single
 * number or as a value convertible to an int array, and validation and pipeline building both
 * branch on that form. Validation collects four per-parameter results. GetToolInputVariables
 * resolves the entry points, looks up their stored data to learn which technologies they belong
 * to, and builds the minimum-access analyzer configuration. A list kept on the handler is handed
 * to every account reference check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools.clean;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers.clean
{
    /// <summary>
    /// Handler for the "welvanix.clean.mars" tool: checks its settings and builds the input
    /// variables for its task pipeline.
    /// </summary>
    public sealed class MarsToolHandlerService : ToolHandlerService<MarsToolConfigurationData>
    {
        /// <summary>
        /// Kept for the life of the handler and passed to ValidateAccountReferenceList on each
        /// validation. Nothing in this class reads it afterwards.
        /// </summary>
        private readonly List<AccountReferenceData> lastValidatedSids = new List<AccountReferenceData> ();

        public override string ToolId => "welvanix.clean.mars";

        public override object GetToolConfigurationFromCommandLineParameters (ToolDefinitionData toolDefinition)
        {
            // No command-line form exists for this tool, so the configuration has to be supplied
            // another way.
            return null;
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration (ToolDefinitionData toolDefinition, MarsToolConfigurationData toolConfiguration)
        {
            // The category ID is an untyped value; a boxed long is treated as the numeric form,
            // and any other value as a list.
            var minimumAccessRightCategoryIsNumeric = toolConfiguration.MinimumAccessRightCategoryId is long;
            // Only meaningful in the numeric form; the list form leaves this at 0.
            var minimumAccessRightCategoryLongValue = minimumAccessRightCategoryIsNumeric ? toolConfiguration.MinimumAccessRightCategoryId.Convert<int> () : 0;
            // Only the list form is converted; the numeric form leaves this null, so later code
            // must pick the value that matches the flag.
            var minimumAccessRightCategoryIdList = minimumAccessRightCategoryIsNumeric ? null : toolConfiguration.MinimumAccessRightCategoryId.Convert<int[]> ();

            // Results come in fixed order: review settings, entry point or URI, category ID, then
            // account references.
            ToolConfigurationParameterValidationResultData[] parameterValidationsResults = [
                ValidateAutomatedReviewAndModification (toolConfiguration),
                ValidateResourceEntryPoints ("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                (minimumAccessRightCategoryIsNumeric
                    ? ValidateNumberValue ("welvanix.minimumAccessRightCategoryId", 1, Int32.MaxValue, minimumAccessRightCategoryLongValue, SuiteLanguageStringResourceService.SuiteNoAccessRightSelected.ToLanguageString ())
                    : ValidateListValue<int> ("welvanix.minimumAccessRightCategoryId", 1, 1, minimumAccessRightCategoryIdList, SuiteLanguageStringResourceService.SuiteNoAccessRightSelected.ToLanguageString ()))
                      ?? new ToolConfigurationParameterValidationResultData ("welvanix.minimumAccessRightCategoryId", minimumAccessRightCategoryIsNumeric ? (object) minimumAccessRightCategoryLongValue : minimumAccessRightCategoryIdList, false),
                ValidateAccountReferenceList (null, null, "welvanix.minimumAuthorizedAccountReferences",
                                              toolConfiguration.MinimumAuthorizedAccountReferences, [AccountReferenceTypes.SidType,
                                                                                                     AccountReferenceTypes.NameType], false, 0,
                                              SuiteLanguageStringResourceService.SuiteUserAccountReferenceNotResolvable, this.lastValidatedSids)
            ];

            // HasErrors is true as soon as any of the four results reports an error.
            return new ToolConfigurationValidationResultData
                   {
                       HasErrors = parameterValidationsResults.Any (tcpvr => tcpvr.HasError),
                       ParameterValidationsResults = parameterValidationsResults.ToArray ()
                   };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext (ToolDefinitionData toolDefinition,
                                                                                 int userId,
                                                                                 MarsToolConfigurationData toolConfiguration)
        {
            // The pipeline inputs are built on a new, empty dictionary.
            return new ToolTaskPipelineContextData
                   {
                       TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                       InputVariables = GetToolInputVariables (toolDefinition, userId, [], toolConfiguration)
                   };
        }

        protected override Dictionary<string, object> GetToolInputVariables (ToolDefinitionData toolDefinition,
                                                                             int userId,
                                                                             Dictionary<string, object> inputVariables,
                                                                             MarsToolConfigurationData toolConfiguration)
        {
            // Base variables first, then the tool-specific entries.
            var inputVars = base.GetToolInputVariables (toolDefinition, userId, inputVariables, toolConfiguration);

            string host = null;

            // The host is derived from the URI only when no entry point IDs are set.
            if ( toolConfiguration.ResourceEntryPointIds == null )
            {
                // "D:\Shares" style local paths resolve to this machine's host name. Other URIs
                // use their first non-empty backslash segment, so "\\fs01\data" gives "fs01".
                if ( toolConfiguration.Uri.Length > 2
                     && toolConfiguration.Uri [1] == ':'
                     && Char.IsLetter (toolConfiguration.Uri [0])
                     && toolConfiguration.Uri [2] == '\\'
                     && toolConfiguration.Uri.IndexOf (':', 3) < 0 )
                    host = this.environment.HostName;
                else
                    host = toolConfiguration.Uri.Split (['\\'], StringSplitOptions.RemoveEmptyEntries) [0];
            }

            var entryPoints = toolConfiguration.ResourceEntryPointIds?
                                               .Select (id => new RelativeSystemEntryPointData { RelativeUri = String.Empty, SystemEntryPointId = id })
                                               .ToArray ()
                              ??
                              [
                                  GetSystemEntryPointId (2, host, toolConfiguration.Uri)
                                  ?? CreateFileSystemEntryPoint (host, toolConfiguration.Uri, this.environment.UserDomainName + "\\" + this.environment.UserName)
                              ];

            // Loads the stored entry point records for the chosen IDs; only their technology IDs
            // are used below.
            var entryPointsData = this.systemStorage.GetSystemEntryPoints (entryPoints.Select (rsep => rsep.SystemEntryPointId).ToArray ());

            // Dictionary.Add throws if the key already exists.
            inputVariables.Add ("EntryPoints", entryPoints);
            // A long category ID is cast to int. Otherwise the first element of the converted
            // array is used, and First throws if that array is empty. Technology IDs are
            // de-duplicated, so two entry points both with technology 5 give [5].
            inputVariables.Add ("MinimumAccountAccessRightAnalyzerConfiguration", new MinimumAccountAccessRightAnalyzerConfigurationData
                                                                             {
                                                                                 IncludeIndirectAccessRights = toolConfiguration.MinimumIncludeIndirectAccessRights,
                                                                                 ConfiguredMinimumAccessRightCategoryId =
                                                                                     toolConfiguration.MinimumAccessRightCategoryId is long toolConfigurationMinimumAccessRightCategoryIdLongValue
                                                                                         ? (int) toolConfigurationMinimumAccessRightCategoryIdLongValue
                                                                                         : toolConfiguration.MinimumAccessRightCategoryId.Convert<int[]> ().First (),
                                                                                 ConfiguredEntryPointTechnologyIds = entryPointsData.Select (sep => sep.TechnologyId).Distinct ().ToArray (),
                                                                                 ConfiguredMinimumAccountReferences = toolConfiguration.MinimumAuthorizedAccountReferences
                                                                             });

            return inputVars;
        }
    }
}
