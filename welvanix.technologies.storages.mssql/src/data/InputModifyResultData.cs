/*
 * Holds one modify result: its id, modification and modify action, entry point, claim, technology
 * and Type, the target Uri with its UriHash, and the outcome fields.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputModifyResultData
    {
        public int Id { get; set; }
        public int ModificationId { get; set; }
        public Guid ModifyActionId { get; set; }

        public int SystemEntryPointId { get; set; }
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int Type { get; set; }

        public byte[] UriHash { get; set; }
        public string Uri { get; set; }

        /// <summary>
        /// IsFinished, ResultCode and the native error fields are independent properties; nothing
        /// here ties a code to the finished state, and unset integers stay 0.
        /// </summary>
        public bool IsFinished { get; set; }
        public int ResultCode { get; set; }
        public string NativeErrorMessage { get; set; }
        public int NativeErrorCode { get; set; }
        public string ResultVariables { get; set; }
    }
}
