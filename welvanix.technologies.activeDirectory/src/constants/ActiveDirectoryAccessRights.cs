/*
 * Stores Active Directory access masks as decimal strings, both single right bits and named sums
 * of them, so they can be compared or stored as text.
 */
namespace welvanix.technologies.activeDirectory.constants
{
    using welvanix.core.framework.attributes;

    [PocoClass]
    public static class ActiveDirectoryAccessRights
    {
        /// <summary>
        /// Values 1 through 256 are single bits in the low word; 65536 through 16777216 are single
        /// higher bits.
        /// </summary>
        public const string AdRightCreateChild = "1";
        public const string AdRightDeleteChild = "2";
        public const string AdRightListChildren = "4";
        public const string AdRightSelf = "8";
        public const string AdRightReadProperty = "16";
        public const string AdRightWriteProperty = "32";
        public const string AdRightDeleteTree = "64";
        public const string AdRightListObject = "128";
        public const string AdRightExtendedRight = "256";
        public const string AdRightDelete = "65536";
        public const string AdRightReadControl = "131072";
        public const string AdRightWriteDacl = "262144";
        public const string AdRightWriteOwner = "524288";
        public const string AdRightSynchronize = "1048576";
        public const string AdRightGenericExecute = "131076";
        public const string AdRightGenericWrite = "131112";
        public const string AdRightGenericRead = "131220";
        /// <summary>
        /// 983551 is the sum of all nine low bits (511) plus Delete, ReadControl, WriteDacl and
        /// WriteOwner (983040); AdCommonFullControl repeats the same string, so a lookup by value
        /// cannot tell the two apart.
        /// </summary>
        public const string AdRightGenericAll = "983551";
        public const string AdRightAccessSystemSecurity = "16777216";
        public const string AdCommonFullControl = "983551";
        public const string AdCommonReadOnly = "131092";
        public const string AdCommonWriteOnly = "40";
        /// <summary>
        /// Combined values are plain sums: 3 = CreateChild + DeleteChild, 48 = ReadProperty +
        /// WriteProperty, and 304 adds ExtendedRight (256) to 48.
        /// </summary>
        public const string AdCreateDeleteChildElements = "3";
        public const string AdCreateDeleteListChildElements = "7";
        public const string AdReadWriteProperty = "48";
        public const string AdReadWritePropertyExtended = "304";
        public const string AdReadControlAndProperty = "131088";
        /// <summary>
        /// 65600 = Delete (65536) + DeleteTree (64).
        /// </summary>
        public const string AdDeleteInclChildElements = "65600";
        public const string AdReadCreateChildWrite = "131261";
        public const string AdWriteExtended = "917949";
        public const string AdReadWriteAllDeleteForced = "983423";
        public const string AdWriteExtendedDeleteInclChild = "983487";
        public const string AdWriteExtendedDelete = "983485";
        public const string AdWriteExtendedDeleteChild = "917951";
        public const string AdMix01 = "183";
        public const string AdMix02 = "131241";
        public const string AdMix03 = "197055";
        public const string AdMix04 = "327680";
    }
}
