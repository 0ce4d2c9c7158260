/*
 * Holds one account record for a scan and resource, with its technology, claim, name and state.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccountData
    {
        public int AccountId { get; set; }
        public int TechnologyId { get; set; }
        public int ClaimId { get; set; }
        /// <summary>
        /// AccountType, Flags and IsActive are nullable so an unset value stays distinct from zero
        /// or false, while WhenDeleted defaults to DateTime.MinValue when unset.
        /// </summary>
        public int? AccountType { get; set; }
        public string Name { get; set; }

        public int? Flags { get; set; }
        public bool? IsActive { get; set; }
        public DateTime WhenDeleted { get; set; }

        public int ScanId { get; set; }
        public int ResourceId { get; set; }
        public long ResourceReferenceId { get; set; }
    }
}
