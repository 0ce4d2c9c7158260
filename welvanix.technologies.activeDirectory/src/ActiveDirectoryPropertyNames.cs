/*
 * Maps readable property names to the LDAP attribute names Active Directory stores, so callers
 * name attributes through these constants instead of literal strings.
 */
namespace welvanix.technologies.activeDirectory
{
    public static class ActiveDirectoryPropertyNames
    {
        public const string Name = "cn";
        public const string Description = "description";
        public const string ObjectClass = "objectClass";
        public const string Sid = "objectSid";
        public const string Guid = "objectGuid";
        public const string Mail = "mail";
        public const string DistinguishedName = "distinguishedName";
        public const string PrimaryGroupId = "primaryGroupID";
        /// <summary>
        /// Holds the account-control bit field whose bits are the UserAccountControlFlags masks.
        /// </summary>
        public const string UserFlags = "userAccountControl";
        public const string GroupType = "groupType";
        public const string LoginName = "samAccountName";
        public const string Member = "member";
    }
}
