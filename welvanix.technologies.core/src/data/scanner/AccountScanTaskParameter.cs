/*
 * Carries the inputs of one account scan task: pipeline and task ids, scan id and time, site,
 * credential id, the account references to process, their count, and a progress variable name.
 */
using welvanix.core.framework.data.security;
using System;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class AccountScanTaskParameter
    {
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public int ScanId { get; set; }
        public DateTime ScanTime { get; set; }
        public int SiteId { get; set; }
        public AccountReferenceData[] AccountReferences { get; set; }
        public int CredentialId { get; set; }
        public string ProgressVariableName { get; set; }
        public int AccountReferenceCount { get; set; }
    }
}
