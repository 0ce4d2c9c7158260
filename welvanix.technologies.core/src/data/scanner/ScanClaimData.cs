/*
 * Ties a claim to a technology and an ObjectTypes value.
 */
namespace welvanix.technologies.core.data.scanner
{
    public sealed class ScanClaimData
    {
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int ObjectTypes { get; set; }
    }
}
