/*
 * Numbers the configuration scopes for Active Directory names: object classes, properties,
 * extended rights, property sets and validated rights, from 1 to 5.
 */
namespace welvanix.technologies.activeDirectory.constants
{
    using welvanix.core.framework.attributes;

    [PocoClass]
    public static class ActiveDirectoryConfigurationScopeIds
    {
        public const int ObjectClassNames = 1;
        public const int PropertyNames = 2;
        public const int ExtendedRightNames = 3;
        public const int PropertySetNames = 4;
        public const int ValidatedRightNames = 5;
    }
}
