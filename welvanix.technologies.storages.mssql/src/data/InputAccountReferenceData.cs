/*
 * Holds an account reference identified by a Hash byte array, with its Reference text, Type and
 * ClaimId.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccountReferenceData
    {
        public byte[] Hash { get; set; }
        public string Reference { get; set; }
        public int Type { get; set; }
        public int ClaimId { get; set; }
    }
}
