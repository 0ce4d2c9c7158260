/*
 * Cmdlet that builds a SystemEntryPointData locally, with no session and no web call, for
 * New-CaroSystemEntryPoint or Set-CaroSystemEntryPoint to send. It takes the identifiers, URI and
 * credential id from its parameters. It turns the scan settings into a ScanConfigurationData,
 * either from a ScanConfigurationDataParameter object when one is passed, or otherwise from a
 * fixed default set.
 */
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.New, "CaroSystemEntryPointData")]
    [OutputType(typeof(SystemEntryPointData))]
    public class SystemEntryPointDataParameter : Cmdlet
    {
        /// <summary>
        /// Defaults to an empty array. An explicit $null is also replaced by an empty array when
        /// the result is built, so Properties is never null in the output.
        /// </summary>
        [Parameter(Mandatory = false)]
        public PropertyData[] Properties { get; set; } = new PropertyData[] { };

        [Parameter(Mandatory = true)]
        public int SystemId { get; set; }
        [Parameter(Mandatory = true)]
        public int TechnologyId { get; set; }
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        /// <summary>
        /// Optional, so SiteId stays 0 when omitted and 0 is what the data object carries.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int SiteId { get; set; }
        [Parameter(Mandatory = true)]
        public string Uri { get; set; }
        [Parameter(Mandatory = true)]
        public int CredentialId { get; set; }

        [Parameter(Mandatory = false)]
        public ScanConfigurationDataParameter ScanConfigurationParameter { get; set; }

        /// <summary>
        /// Any value passed here is overwritten in ProcessRecord. Both branches assign
        /// ScanConfiguration before it is copied into the result.
        /// </summary>
        [Parameter(Mandatory = false)]
        public ScanConfigurationData ScanConfiguration { get; set; }

        protected override void ProcessRecord()
        {
            // With no parameter object, the defaults set depth 8 and read container permissions,
            // container size and accounts. They do not read document permissions, extract keywords
            // or classify contents. Engine counts, regex patterns and warning flags keep
            // ScanConfigurationData's own defaults.
            if (ScanConfigurationParameter == null)
            {
                ScanConfiguration = new ScanConfigurationData
                {
                    MaxFullStoringDepth = 8,
                    ReadContainerPermissions = true,
                    ReadContainerSize = true,
                    ReadDocumentPermissions = false,
                    ReadAccounts = true,
                    ClassifyDocumentContents = false,
                    ExtractDocumentKeywords = false
                };
            }
            else
            {
                // MaxDepth maps to MaxFullStoringDepth, and each switch becomes a boolean through
                // IsPresent. For example, -ReadAccounts given alone yields ReadAccounts true and
                // the other read flags false.
                ScanConfiguration = new ScanConfigurationData
                {
                    MaxFullStoringDepth = ScanConfigurationParameter.MaxDepth,
                    MaxSiteTaskEngineCount = ScanConfigurationParameter.MaxSiteTaskEngineCount,
                    MaxTaskEngineThreadCount = ScanConfigurationParameter.MaxTaskEngineThreadCount,
                    ReadContainerPermissions = ScanConfigurationParameter.ReadContainerPermissions.IsPresent,
                    ReadContainerSize = ScanConfigurationParameter.ReadContainerSize.IsPresent,
                    ReadDocumentPermissions = ScanConfigurationParameter.ReadDocumentPermissions.IsPresent,
                    ReadAccounts = ScanConfigurationParameter.ReadAccounts.IsPresent,
                    ExtractDocumentKeywords = ScanConfigurationParameter.ExtractDocumentKeywords.IsPresent,
                    ClassifyDocumentContents = ScanConfigurationParameter.ClassifyDocumentContents.IsPresent,
                    PropertyNameRegexPattern = ScanConfigurationParameter.PropertyNameRegexPattern,
                    SkipUriRegexPattern = ScanConfigurationParameter.SkipUriRegexPattern,
                    AddMaxScanDepthWarning = ScanConfigurationParameter.AddMaxScanDepthWarning.IsPresent,
                    AddSkipListWarning = ScanConfigurationParameter.AddSkipListWarning.IsPresent
                };
            }

            var result = new SystemEntryPointData
            {
                SystemId = SystemId,
                TechnologyId = TechnologyId,
                Name = Name,
                SiteId = SiteId,
                Uri = Uri,
                CredentialId = CredentialId,
                Properties = Properties ?? new PropertyData[] { },
                ScanConfiguration = ScanConfiguration
            };
            WriteObject(result);
        }
    }
}
