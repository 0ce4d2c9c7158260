/*
 * Enum with the implicit values 0 and 1 in declaration order, so reordering the members changes
 * their numbers.
 */
namespace welvanix.technologies.core.constants
{
    public enum ResourceConnectionScope
    {
        Resources,
        ClaimAccountReferences
    }
}
