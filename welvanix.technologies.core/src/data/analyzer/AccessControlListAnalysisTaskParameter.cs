/*
 * Settable input record for one ACL analysis task; it has no logic.
 */
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AccessControlListAnalysisTaskParameter
    {
        public int AnalysisId { get; set; }
        public int ScanId { get; set; }
        /// <summary>
        /// FirstAclIdIndex and AclIdCount place this task's slice within TotalAclCount. Nothing
        /// here checks that they agree with AclIds.
        /// </summary>
        public int FirstAclIdIndex { get; set; }
        public int AclIdCount { get; set; }
        public int TotalAclCount { get; set; }
        public int[] AclIds { get; set; }
        public string[] AclAnalyzerIds { get; set; }
        public Dictionary<string, object> AnalyzerConfiguration { get; set; }
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public string AnalysisProgressVariableName { get; set; }
    }
}
