/*
 * Plain data holder pairing an input account id with a 64-bit property id.
 */
using System;

namespace welvanix.technologies.storages.mssql
{
    public sealed class InputAccountPropertyMappingData
    {
        public int InputAccountId { get; set; }
        public Int64 PropertyId { get; set; }
    }
}
