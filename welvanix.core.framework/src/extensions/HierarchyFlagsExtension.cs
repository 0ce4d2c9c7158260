/*
 * Packs inheritance flags into bits 0–1 and propagation flags into bits 2–3 of one byte, and
 * unpacks them again. For example, ContainerInherit|ObjectInherit (3) combined with
 * NoPropagateInherit shifted (1<<2 = 4) gives 7 once the caller ORs the two.
 */
using System.Security.AccessControl;

namespace welvanix.core.framework.extensions
{
    public static class HierarchyFlagsExtension
    {
        private readonly static byte[] SimpleHierarchyFlagMapping = { 1, 3, 5, 7, 1, 3, 5, 7, 1, 2, 4, 6, 1, 2, 4, 6 };

        public static InheritanceFlags ToInheritanceFlags(this byte hierarchyFlags) => (InheritanceFlags)(hierarchyFlags & 3);
        public static PropagationFlags ToPropagationFlags(this byte hierarchyFlags) => (PropagationFlags)((hierarchyFlags >> 2) & 3);

        public static byte ToHierarchyFlags(this InheritanceFlags inheritanceFlags) => (byte)inheritanceFlags;
        public static byte ToHierarchyFlags(this PropagationFlags propagationFlags) => (byte)((byte)propagationFlags << 2);

        /// <summary>
        /// The packed byte indexes the 16-entry table directly, so only values 0–15 are accepted
        /// and larger values throw.
        /// </summary>
        public static byte ToSimpleHierarchyFlags(this byte hierarchyFlags) => SimpleHierarchyFlagMapping[hierarchyFlags];
        /// <summary>
        /// Reverse lookup returns the first index whose table entry matches, so it returns the
        /// lowest packed value for a shared entry, and 0 when nothing matches.
        /// </summary>
        public static byte ToHierarchyFlags(this byte simpleHierarchyFlags)
        {
            for (byte hierarchyFlags = 0; hierarchyFlags < SimpleHierarchyFlagMapping.Length; hierarchyFlags++)
            {
                if (SimpleHierarchyFlagMapping[hierarchyFlags] == simpleHierarchyFlags) return hierarchyFlags;
            }
            return 0;
        }
    }
}
