/*
 * Describes one modify action: the object to change, the entry point, claim and technology it
 * applies to, the analyzer that proposed it, its parameters and localized explanations.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyActionData
    {
        public Guid ModifyActionId { get; set; }
        public int ActionId { get; set; }
        public int AnalysisId { get; set; }
        public int ClaimId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int TechnologyId { get; set; }
        public string ChangedObjectUri { get; set; }
        public string SourceAnalyzer { get; set; }
        public ModifyActionParameterData[] ActionParameters { get; set; }
        public LanguageStringData[] Explanations { get; set; }
        /// <summary>
        /// Links to other actions are held by Guid, here as a Guid-to-Guid dictionary;
        /// ParametersHash is raw bytes, and nothing in this class computes it.
        /// </summary>
        public Dictionary<Guid, Guid> RequiredModifyActions { get; set; }
        public Guid[] SourceModifyActionIds { get; set; }
        public byte[] ParametersHash { get; set; }
    }
}
