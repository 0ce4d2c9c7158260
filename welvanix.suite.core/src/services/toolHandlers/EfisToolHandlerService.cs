/*
 * Configures the file-system scan tool "welvanix.efis" from a uri, optional account credentials
 * and a required JSON export file name, or from preselected entry point ids.
 * ValidateToolConfiguration checks the entry points or uri, the credentials when either is given,
 * and the export name. BuildTaskPipelineContext derives a host name from the uri and decrypts the
 * stored password, both only when no ids are supplied. The resulting entry points and export
 * configuration become the pipeline's input variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.core.framework.services.localization;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers
{
    public sealed class EfisToolHandlerService : ToolHandlerService<EfisToolConfigurationData>
    {
        public override string ToolId => "welvanix.efis";

        public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
        {
            // Account name and password are not set from the command line; only the uri and the
            // export file name are read here.
            return new EfisToolConfigurationData
                   {
                       Uri = commandLine.GetParameterValue("uri", null),
                       JsonExportFileName = commandLine.GetParameterValue("jsonExportFileName", null)
                   };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, EfisToolConfigurationData toolConfiguration)
        {
            var pvrl =
                new List<ToolConfigurationParameterValidationResultData>
                    {
                        ValidateResourceEntryPoints("welvanix.resource.entryPoints", toolConfiguration.ResourceEntryPointIds, toolConfiguration.Uri)
                    };

            // Credentials are validated as a pair once either is present. Supplying only a
            // password still checks the account name, and giving neither skips both checks.
            if (toolConfiguration.AccountName != null || toolConfiguration.AccountPassword != null)
            {
                pvrl.Add(ValidateAccountName("welvanix.resource.entryPoint.accountName", toolConfiguration.AccountName));
                pvrl.Add(ValidateAccountPassword("welvanix.resource.entryPoint.accountPassword", toolConfiguration.AccountPassword));
            }

            // The export file name is required regardless of which entry points are used; a null
            // or empty value is an error with a localized message.
            var hasError = string.IsNullOrEmpty(toolConfiguration.JsonExportFileName);

            pvrl.Add(
                     new ToolConfigurationParameterValidationResultData(
                                                                        "welvanix.efis.JsonExportFileName",
                                                                        toolConfiguration.JsonExportFileName,
                                                                        hasError,
                                                                        hasError ? 203.ToLanguageString() : null
                                                                       )
                    );

            return
                new ToolConfigurationValidationResultData
                {
                    HasErrors = pvrl.Any(tcpvr => tcpvr.HasError),
                    ParameterValidationsResults = pvrl.ToArray()
                };
        }


        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, EfisToolConfigurationData toolConfiguration)
        {
            string hostName = null;
            PasswordData password = null;

            // The host name and password are prepared only when there are no ids. A drive path
            // like C:\scans maps to the local host name; anything else takes the first non-empty
            // backslash-separated segment, so \\host:445\docs yields host:445.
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

                // An empty or missing AccountPassword gives a null password. Otherwise the stored
                // value is decrypted through the certificates service, converted to a SecureString
                // and wrapped together with that service.
                password = string.IsNullOrEmpty(toolConfiguration.AccountPassword) ? null : new PasswordData(certificates,  certificates.Decrypt(toolConfiguration.AccountPassword, 6).ToSecureString());
            }

            // Supplied ids become entry points with empty relative uris. Otherwise one file-system
            // entry point matching host and uri is reused, and a new one is created only when none
            // is found. That new entry point uses the configured account name and the password,
            // which may be null, not the current user as in EbisToolHandlerService.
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
                        CreateFileSystemEntryPoint(hostName, toolConfiguration.Uri, toolConfiguration.AccountName, password)
                    };

            // The entry points go under the key EntryPoints, and the export file name travels
            // inside an ExportAnalyzerConfiguration rather than as its own variable.
            return
                new ToolTaskPipelineContextData
                {
                    TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                    InputVariables = new Dictionary<string, object>
                                     {
                                         {
                                             "EntryPoints",
                                             entryPoints
                                         },
                                         {
                                             "ExportAnalyzerConfiguration",
                                             new ExportAnalyzerConfigurationData{JsonExportFileName = toolConfiguration.JsonExportFileName}
                                         }
                                     }
                };
        }
    }
}
