namespace welvanix.technologies.core.extensions
{
    using System.Collections.Generic;
    using System.Linq;

    using welvanix.technologies.core.data.scanner;

    /// <summary>
    /// Provides methods to work with resource extension.
    /// </summary>
    public static class ResourceExtension
    {
        /// <summary>
        /// Check if this resource was a parent of the other resource.
        /// </summary>
        public static bool IsParent(this ResourceData resource, ResourceData otherResource)
        {
            // A direct parent link or nested left and right bounds within the same scan both
            // count, so any ancestor qualifies, not only the direct parent.
            return resource.ScanId == otherResource.ScanId && ((otherResource.ParentResourceId == resource.ResourceId)
                || ((resource.LeftBower < otherResource.LeftBower) && (resource.RightBower > otherResource.RightBower)));
        }

        /// <summary>
        /// Check if all resource are in the tree below the root resource.
        /// </summary>
        public static bool IsRootResource(this IEnumerable<ResourceData> resources, ResourceData rootResource)
        {
            // An empty collection returns true.
            return resources.All(resource => resource.ScanId == rootResource.ScanId
                && ((resource.ResourceId == rootResource.ResourceId)
                    || IsParent(rootResource, resource)));
        }

        /// <summary>
        /// Determine the root of the given child resource in a set of resources.
        /// </summary>
        public static ResourceData GetRootResource(this IEnumerable<ResourceData> resources, ResourceData childResource)
        {
            ResourceData rootResource = null;
            foreach (var resource in resources)
            {
                // Of all ancestors found, the one that is a parent of the current candidate
                // replaces it, so the topmost ancestor is returned; null if none exists.
                if (resource.IsParent(childResource))
                {
                    if (rootResource == null || resource.IsParent(rootResource))
                    {
                        rootResource = resource;
                    }
                }
            }

            return rootResource;
        }
    }
}
