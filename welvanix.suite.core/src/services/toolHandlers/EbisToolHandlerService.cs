/*
 * Configures the file-system scan tool "welvanix.ebis" from a single uri parameter or from
 * preselected entry point ids. GetToolConfigurationFromCommandLineParameters reads the uri, and
 * ValidateToolConfiguration checks the ids and uri together. BuildTaskPipelineContext turns
 * whichever of them is present into entry points. Supplied ids always take precedence, and the uri
 * is parsed for a host name only when no ids are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.localization;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers
{
    public sealed class EbisToolHandlerService : ToolHandlerService<EbisToolConfigurationData>
    {
        public override string ToolId => "welvanix.ebis";

        /// <summary>
        /// The uri parameter defaults to null, so an absent parameter leaves Uri null; entry point
        /// ids are not set here.
        /// </summary>
        public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
        {
            return new EbisToolConfigurationData
            {
                Uri = commandLine.GetParameterValue("uri", null)
            };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, EbisToolConfigurationData toolConfiguration)
        {
            // A single ValidateResourceEntryPoints call checks ids and uri together, so the list
            // holds exactly one result and HasErrors mirrors it.
            var pvrl =
                new List<ToolConfigurationParameterValidationResultData>
                    {
                        ValidateResourceEntryPoints("welvanix.resource.entryPoint", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri)
                    };

            return
                new ToolConfigurationValidationResultData
                {
                    HasErrors = pvrl.Any(tcpvr => tcpvr.HasError),
                    ParameterValidationsResults = pvrl.ToArray()
                };
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, EbisToolConfigurationData toolConfiguration)
        {
            string hostName = null;

            // The host name is derived only when there are no ids. A drive path such as C:\scans
            // (letter, colon, backslash, no later colon) maps to the local host name. Anything
            // else is split on backslashes and its first non-empty segment is taken, so
            // \\host:445\docs gives host:445 with the port kept, and a bare D: fails the length
            // test and gives D:.
            if (toolConfiguration.ResourceEntryPointIds == null)
            {
                //  No entry points provided

                if (toolConfiguration.Uri.Length > 2 && toolConfiguration.Uri[1] == ':' && char.IsLetter(toolConfiguration.Uri[0]) && toolConfiguration.Uri[2] == '\\' && toolConfiguration.Uri.IndexOf(':', 3) < 0)
                {
                    //  Windows path (<DRIVE>:\<PATH>)

                    hostName = environment.HostName;
                }
                else
                {
                    //  Windows network path (\\<HOST>[:PORT]\<RESOURCE>) (possibility without port)

                    hostName = toolConfiguration.Uri.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }

            var entryPoints =
                toolConfiguration.ResourceEntryPointIds?.Select
                (
                    id =>
                        new RelativeSystemEntryPointData
                        {
                            RelativeUri = string.Empty,
                            SystemEntryPointId = id
                        }
                ).ToArray()
                ??
                new[]
                    {
                        GetSystemEntryPointId(2 /* File system */, hostName, toolConfiguration.Uri) ??
                        CreateFileSystemEntryPoint(hostName, toolConfiguration.Uri, environment.UserDomainName + "\\" + environment.UserName, null)
                    };

            // Input variables go through GetToolInputVariables with the entry points and a null
            // JsonExportFileName, because this configuration sets no export file name.
            return
                new ToolTaskPipelineContextData
                {
                    TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                    InputVariables = GetToolInputVariables
                    (
                        toolDefinition,
                        userId,
                        new Dictionary<string, object>
                        {
                            {
                                "ResourceEntryPoints",
                                entryPoints
                            },
                            {
                                "JsonExportFileName",
                                null
                            }
                        },
                        toolConfiguration
                    )
                };
        }
    }
}
