/*
 * Defines two separate views of a group's type: a plain enum of labeled display categories, and
 * integer bit masks for the stored groupType value. Nothing here converts between them.
 */
namespace welvanix.technologies.activeDirectory.analyzer.entryAnalysis
{
    using System.ComponentModel;

    /// <summary>
    /// Each member carries a Description attribute with its display text; Unknown is 0, so a
    /// default-initialized value reads as Unknown.
    /// </summary>
    public enum EnumGroupType
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("Local")]
        Local = 1,
        [Description("Local distribution")]
        LocalDistribution = 2,
        [Description("Local system")]
        LocalSystem = 3,
        [Description("Local system distribution")]
        LocalSystemDistribution = 4,
        [Description("Global")]
        Global = 5,
        [Description("Global system")]
        GlobalSystem = 6,
        [Description("Global distribution")]
        GlobalDistribution = 7,
        [Description("Global system distribution")]
        GlobalSystemDistribution = 8,
        [Description("Universal")]
        Universal = 9,
        [Description("Universal distribution")]
        UniversalDistribution = 10,
        [Description("Universal system")]
        UniversalSystem = 11,
        [Description("Universal system distribution")]
        UniversalSystemDistribution = 12
    }

    /// <summary>
    ///     http://msdn.microsoft.com/en-us/library/cc223511.aspx
    /// </summary>
    public static class GroupTypes
    {
        /// <summary>
        /// Masks combine bitwise; a universal security group stores UniversalGroup |
        /// SecurityEnabled, which is 0x80000008.
        /// </summary>
        public const int BuiltinLocalGroup = 0x00000001; // Windows Server 2003 family and later

        public const int GlobalGroup = 0x00000002;

        public const int LocalGroup = 0x00000004;

        public const int UniversalGroup = 0x00000008; // Windows 2000 native mode and later

        public const int AppBasicGroup = 0x00000010; // Windows Server 2003 family and later

        public const int AppQueryGroup = 0x00000020; // Windows Server 2003 family and later

        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, so the unchecked cast is needed to keep the sign bit;
        /// the result is -2147483648.
        /// </summary>
        public const int SecurityEnabled = unchecked((int)0x80000000);
    }
}
