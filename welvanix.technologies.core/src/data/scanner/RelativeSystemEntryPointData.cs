/*
 * Locates a place below a system entry point by a relative URI, with its depth and root resource
 * id.
 */
namespace welvanix.technologies.core.data.scanner
{
    public sealed class RelativeSystemEntryPointData
    {
        public int SystemEntryPointId { get; set; }
        public string RelativeUri { get; set; }
        public int Depth { get; set; }
        public int RootResourceId { get; set; }
    }
}
