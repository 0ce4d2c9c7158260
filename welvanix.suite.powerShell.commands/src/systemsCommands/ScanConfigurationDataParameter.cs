/*
 * Cmdlet that needs no session and makes no web call. It gathers scan settings from its parameters
 * into a new ScanConfigurationDataParameter instance and writes that instance to the pipeline. The
 * instance serves as a plain value holder. SystemEntryPointDataParameter accepts it through its
 * ScanConfigurationParameter parameter and copies each field into a ScanConfigurationData. Each
 * switch is copied from IsPresent, so an omitted switch ends up false in the output object.
 */
using welvanix.technologies.core.data.configuration;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.New, "CaroScanConfigurationData")]
    [OutputType(typeof(ScanConfigurationDataParameter))]
    public class ScanConfigurationDataParameter : Cmdlet
    {
        /// <summary>
        /// When omitted, the numeric limits default to 8, 4 and 8. There is no range check, so zero
        /// or negative values pass straight through to the output.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int MaxDepth { get; set; } = 8;
        [Parameter(Mandatory = false)]
        public int MaxSiteTaskEngineCount { get; set; } = 4;
        [Parameter(Mandatory = false)]
        public int MaxTaskEngineThreadCount { get; set; } = 8;
        [Parameter(Mandatory = false)]
        public SwitchParameter ReadContainerPermissions { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter ReadContainerSize { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter ReadDocumentPermissions { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter ReadAccounts { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter ExtractDocumentKeywords { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter ClassifyDocumentContents { get; set; }= false;
        /// <summary>
        /// Both regex patterns are stored as raw strings and stay null when omitted. They are
        /// neither compiled nor checked here.
        /// </summary>
        [Parameter(Mandatory = false)]
        public string PropertyNameRegexPattern { get; set; }
        [Parameter(Mandatory = false)]
        public string SkipUriRegexPattern { get; set; }
        [Parameter(Mandatory = false)]
        public SwitchParameter AddMaxScanDepthWarning { get; set; } = false;
        [Parameter(Mandatory = false)]
        public SwitchParameter AddSkipListWarning { get; set; } = false;

        protected override void ProcessRecord()
        {
            // The cmdlet class is created with new here only to carry values. Its ProcessRecord is
            // not run on this instance; the instance is just written out as data.
            var result = new ScanConfigurationDataParameter
            {
                MaxDepth = MaxDepth,
                MaxSiteTaskEngineCount = MaxSiteTaskEngineCount,
                MaxTaskEngineThreadCount = MaxTaskEngineThreadCount,
                ReadContainerPermissions = ReadContainerPermissions.IsPresent,
                ReadContainerSize = ReadContainerSize.IsPresent,
                ReadDocumentPermissions = ReadDocumentPermissions.IsPresent,
                ReadAccounts = ReadAccounts.IsPresent,
                ExtractDocumentKeywords = ExtractDocumentKeywords.IsPresent,
                ClassifyDocumentContents = ClassifyDocumentContents.IsPresent,
                PropertyNameRegexPattern = PropertyNameRegexPattern,
                SkipUriRegexPattern = SkipUriRegexPattern,
                AddMaxScanDepthWarning = AddMaxScanDepthWarning.IsPresent,
                AddSkipListWarning = AddSkipListWarning.IsPresent
            };

            WriteObject(result);
        }
    }
}
