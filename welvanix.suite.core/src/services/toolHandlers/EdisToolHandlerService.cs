/*
 * Configures the Active Directory scan tool "welvanix.edis" from a domain name and a JSON export
 * file name, resolving the domain through the injected IActiveDirectory service. Both validation
 * and context building ask for the domain's fully qualified name and LDAP path. Validation reports
 * lookups that fail or return nothing for each parameter, while the context builder uses both
 * values to find or create the directory entry point. Preselected entry point ids replace the
 * domain-derived entry point. The export file name is required in every case and reaches the
 * pipeline inside an export analyzer configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.core.framework.services.localization;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.core.services.toolHandlers
{
    public sealed class EdisToolHandlerService : ToolHandlerService<EdisToolConfigurationData>
    {
        /// <summary>
        /// Injected at the Load run level; every domain lookup in this class goes through this
        /// field.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IActiveDirectory activeDirectory;

        public override string ToolId => "welvanix.edis";

        /// <summary>
        /// domainName falls back to the current user's domain, so omitting it targets the caller's
        /// own domain; jsonExportFileName has no fallback and stays null if absent.
        /// </summary>
        public override object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition)
        {
            return new EdisToolConfigurationData
                   {
                       DomainName = commandLine.GetParameterValue("domainName", environment.UserDomainName),
                       JsonExportFileName = commandLine.GetParameterValue("jsonExportFileName", null)
                   };
        }

        protected override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, EdisToolConfigurationData toolConfiguration)
        {
            var tcvr = new ToolConfigurationValidationResultData();
            var pvrl = new List<ToolConfigurationParameterValidationResultData>();

            try
            {
                // The domain is checked only when no entry point ids are given; with ids, no
                // domain result is added at all.
                if (toolConfiguration.ResourceEntryPointIds == null)
                {
                    // The domain counts as unresolved if either the fully qualified name or the
                    // LDAP path comes back empty, so both lookups must return a value for the
                    // result without a message to be added.
                    if
                    (
                        string.IsNullOrEmpty(activeDirectory.GetFullQualifiedDomainName(toolConfiguration.DomainName))
                        ||
                        string.IsNullOrEmpty(activeDirectory.GetDomainLdapPath(toolConfiguration.DomainName))
                    )
                    {
                        pvrl.Add
                        (
                            new ToolConfigurationParameterValidationResultData
                            (
                                "welvanix.edis.DomainName",
                                toolConfiguration.DomainName,
                                202.ToLanguageString()
                            )
                        );
                    }
                    else
                    {
                        pvrl.Add
                        (
                            new ToolConfigurationParameterValidationResultData
                            (
                                "welvanix.edis.DomainName",
                                toolConfiguration.DomainName
                            )
                        );
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from either lookup is caught and becomes the domain name's result,
                // with the exception text localized as its message.
                pvrl.Add
                (
                    new ToolConfigurationParameterValidationResultData
                    (
                        "welvanix.edis.DomainName",
                        toolConfiguration.DomainName,
                        e.Message.ToLanguageString()
                    )
                );
            }

            // This check sits outside the try block and runs whether or not ids were supplied; a
            // null or empty export name is flagged as an error with a localized message.
            var hasError = string.IsNullOrEmpty(toolConfiguration.JsonExportFileName);

            pvrl.Add(
                     new ToolConfigurationParameterValidationResultData(
                                                                        "welvanix.edis.JsonExportFileName",
                                                                        toolConfiguration.JsonExportFileName,
                                                                        hasError,
                                                                        hasError ? 203.ToLanguageString() : null
                                                                       )
                    );

            tcvr.HasErrors = pvrl.Any(pr => pr.HasError);
            tcvr.ParameterValidationsResults = pvrl.ToArray();

            return tcvr;
        }

        protected override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, EdisToolConfigurationData toolConfiguration)
        {
            // Both lookups run even when entry point ids are supplied, although their results are
            // only used for the fallback entry point below.
            var fullQualifiedDomainName = activeDirectory.GetFullQualifiedDomainName(toolConfiguration.DomainName);
            var domainLdapPath = activeDirectory.GetDomainLdapPath(toolConfiguration.DomainName);

            // Ids map one-to-one to entry points with an empty relative uri. Without ids, an
            // Active Directory entry point matching the domain name and LDAP path is reused, and
            // one is created only if that lookup returns null.
            var activeDirectoryEntryPoints =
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
                        GetSystemEntryPointId(1 /* Active directory */, fullQualifiedDomainName, domainLdapPath) ??
                        CreateActiveDirectoryEntryPoint(fullQualifiedDomainName, domainLdapPath)
                    };

            // The dictionary is built directly rather than through GetToolInputVariables, so only
            // these two keys are passed and userId is not used in this method.
            return
                new ToolTaskPipelineContextData
                {
                    TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                    InputVariables = new Dictionary<string, object>
                                     {
                                         {
                                             "ActiveDirectoryEntryPoints",
                                             activeDirectoryEntryPoints
                                         },
                                         {
                                             "ExportAnalyzerConfiguration",
                                             new ExportAnalyzerConfigurationData
                                             {
                                                 JsonExportFileName = toolConfiguration.JsonExportFileName
                                             }
                                         }
                                     }
                };
        }
    }
}
