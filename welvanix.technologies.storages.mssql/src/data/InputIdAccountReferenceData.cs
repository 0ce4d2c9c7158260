/*
 * Carries the same fields as InputAccountReferenceData plus an integer Id, so a reference travels
 * together with its id.
 */
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputIdAccountReferenceData
    {
        public int Id { get; set; }

        public byte[] Hash { get; set; }
        public string Reference { get; set; }
        public int Type { get; set; }
        public int ClaimId { get; set; }
    }
}
