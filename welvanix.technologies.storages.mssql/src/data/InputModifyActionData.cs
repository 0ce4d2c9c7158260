/*
 * Holds one modify action keyed by a Guid Id, tying it to an analysis, modification, claim,
 * technology, entry point, action and analyzer, with parameter texts and an IsComputed flag.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyActionData
    {
        public Guid Id { get; set; }
        public int AnalysisId { get; set; }
        public int ModificationId { get; set; }
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int ActionId { get; set; }
        public int AnalyzerId { get; set; }
        public int InputResourceReferenceId { get; set; }

        /// <summary>
        /// ParametersHash is a separate byte array; the class does not derive it from
        /// ActionParameters or ModificationParameters.
        /// </summary>
        public byte[] ParametersHash { get; set; }
        public string ActionParameters { get; set; }
        public string ModificationParameters { get; set; }
        public bool IsComputed { get; set; }
    }
}
