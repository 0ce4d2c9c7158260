/*
 * Flags enum for groupType bits; Security is the sign bit, so SecurityGlobal = 2 + int.MinValue =
 * -2147483646, while the Distribution names alias the bare scope values.
 */
namespace welvanix.technologies.activeDirectory.enums
{
    using System;

    [Flags]
    public enum ActiveDirectoryGroupType
    {
        None = 0,
        System = 1,
        Global = 2,
        DomainLocal = 4,
        Universal = 8,
        AppBasic = 16, // Windows Server 2003 family and later
        AppQuery = 32, // Windows Server 2003 family and later
        Security = -2147483648,
        DistributionGlobal = Global,
        DistributionLocal = DomainLocal,
        DistributionUniversal = Universal,
        SecurityGlobal = Global + Security,
        SecurityLocal = DomainLocal + Security,
        SecurityUniversal = Universal + Security,
    }
}
