/*
 * Turns command-line values or stored settings into a validated configuration, then into input
 * variables for a pipeline that runs a broken-inheritance analyzer and a moved-object analyzer.
 * Validation gathers three parameter results and flags errors if any of them has one.
 * BuildTaskPipelineContext passes a new empty dictionary to GetToolInputVariables. That method
 * resolves a host name and the entry points, then adds one settings object for each analyzer. The
 * handler keeps no state of its own between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.suite.core.data.tools.clean;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers.clean
{
    /// <summary>
    /// Tool handler that scans entry points for broken permission inheritance and for moved
    /// folders.
    /// </summary>
    public sealed class VassToolHandlerService : ToolHandlerService<VassToolConfigurationData>
    {
        public override string ToolId
        {
            get => "welvanix.clean.vass";
        }

        /// <summary>
        /// Parameters that are missing or do not parse fall back to defaults: folder level 6,
        /// identical-only off, moved-folder search on.
        /// </summary>
        public override object GetToolConfigurationFromCommandLineParameters(data.ToolDefinitionData toolDefinition) =>
            new VassToolConfigurationData
            {
                Uri = commandLine.GetParameterValue("uri", null),
                MaxAdminFolderLevel = int.TryParse(commandLine.GetParameterValue("maxAdminFolderLevel", "6"), out int maxAdminFolderLevel)
                    ? maxAdminFolderLevel
                    : 6,
                FindOnly100PercentIdentical = bool.TryParse(commandLine.GetParameterValue("findOnly100PercentIdentical", "False"), out bool findOnly100PercentIdentical)
                    && findOnly100PercentIdentical,
                FindMovedFolder = !bool.TryParse(commandLine.GetParameterValue("findMovedFolder", "True"), out bool findMovedFolder) || findMovedFolder,
            };

        protected override data.ToolConfigurationValidationResultData ValidateToolConfiguration(data.ToolDefinitionData toolDefinition, VassToolConfigurationData toolConfiguration)
        {
            // The folder level result is built from its name and value alone, without a helper
            // check like the other two entries.
            List<data.ToolConfigurationParameterValidationResultData> parameterValidationsResults = new()
            {
                ValidateAutomatedReviewAndModification(toolConfiguration),
                ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri),
                new("welvanix.maxAdminFolderLevel",toolConfiguration.MaxAdminFolderLevel),
            };
            // HasErrors is true when at least one result reports an error, such as a missing entry
            // point; all results are returned either way.
            return new data.ToolConfigurationValidationResultData
            {
                HasErrors = parameterValidationsResults.Any(tcpvr => tcpvr.HasError),
                ParameterValidationsResults = parameterValidationsResults.ToArray(),
            };
        }

        protected override data.ToolTaskPipelineContextData BuildTaskPipelineContext(data.ToolDefinitionData toolDefinition, int userId, VassToolConfigurationData toolConfiguration)
        {
            // The new empty dictionary passed here is the one that receives the entry points and
            // both analyzer settings objects.
            return new()
            {
                TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                InputVariables = GetToolInputVariables(toolDefinition, userId, new(), toolConfiguration),
            };
        }

        protected override Dictionary<string, object> GetToolInputVariables(data.ToolDefinitionData toolDefinition, int userId, Dictionary<string, object> inputVariables,
            VassToolConfigurationData toolConfiguration)
        {
            // The base runs before the tool-specific keys are added; Dictionary.Add throws if the
            // base already put one of those keys into the same dictionary.
            Dictionary<string, object> toolInputVariables = base.GetToolInputVariables(toolDefinition, userId, inputVariables, toolConfiguration);
            // The host name stays null when entry point ids are given, because only the Uri branch
            // below uses it.
            string hostName = null;
            // The Uri is read only when there are no ids, so on this path it must be non-null, or
            // Uri.Length throws.
            if (toolConfiguration.ResourceEntryPointIds is null)
            {
                // A drive-letter path means the scan runs on this host; any other Uri takes its
                // first path segment as host name.
                if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] is ':'
                    && char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] is '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    // For example, "C:\scans" passes each test: its length is 8, ':' is at index
                    // 1, 'C' is a letter, '\' is at index 2 and no ':' follows.
                    hostName = environment.HostName;
                }
                else
                {
                    // "\\srv01\share" splits into "srv01" and "share", so the host is "srv01"; a
                    // Uri made only of backslashes gives no segments, and indexing [0] then
                    // throws.
                    hostName = toolConfiguration.Uri.Split(['\\'], StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }
            // With ids given, each becomes an entry point with an empty relative path; otherwise
            // the Uri is looked up or registered for the current domain user.
            var entryPoints = toolConfiguration.ResourceEntryPointIds?.Select(id => new technologies.core.data.scanner.RelativeSystemEntryPointData
            {
                RelativeUri = string.Empty,
                SystemEntryPointId = id,
            }).ToArray() ?? [
                GetSystemEntryPointId(2, hostName, toolConfiguration.Uri)
                ?? CreateFileSystemEntryPoint(hostName, toolConfiguration.Uri, $"{environment.UserDomainName}\\{environment.UserName}")
            ];
            // Added to the caller's dictionary; the base result shows them only if it is that same
            // instance.
            inputVariables.Add("EntryPoints", entryPoints);
            // MaxAdminFolderLevel is passed on as MaxBrokenInheritanceLevel; with the command-line
            // defaults this is 6, with identical-only matching off.
            inputVariables.Add("BrokenAccessControlListInheritanceAnalyzerConfiguration", new BrokenAccessControlListInheritanceAnalyzerConfigurationData
            {
                MaxBrokenInheritanceLevel = toolConfiguration.MaxAdminFolderLevel,
                FindOnly100PercentIdentical = toolConfiguration.FindOnly100PercentIdentical,
            });
            // FindMovedFolder is true unless the parameter parses as false, so the moved-folder
            // search runs by default.
            inputVariables.Add("MovedObjectAnalyzerConfiguration", new MovedObjectAnalyzerConfigurationData
            {
                FindMovedFolder = toolConfiguration.FindMovedFolder,
            });
            return toolInputVariables;
        }
    }
}
