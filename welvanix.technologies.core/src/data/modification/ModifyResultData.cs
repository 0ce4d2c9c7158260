/*
 * Result of one modify action on one object: ids tying it to the action, modification, claim,
 * entry point and technology, a result code with a native error code and message, a finished flag,
 * and result variables by name.
 */
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyResultData
    {
        public Guid ModifyActionId { get; set; }
        public int ModificationId { get; set; }
        public int ClaimId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int TechnologyId { get; set; }
        public int ResultCode { get; set; }
        public int NativeErrorCode { get; set; }
        public string NativeErrorMessage { get; set; }
        public string ObjectUri { get; set; }
        public bool IsFinished { get; set; }
        public Dictionary<string, object> ResultVariables { get; set; }
    }
}
