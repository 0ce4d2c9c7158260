/*
 * Output of a resource scan task: ids of additional sites.
 */
namespace welvanix.technologies.core.data.scanner
{
    public sealed class ResourceScanTaskResult
    {
        public int[] AdditionalSiteIds { get; set; }
    }
}
