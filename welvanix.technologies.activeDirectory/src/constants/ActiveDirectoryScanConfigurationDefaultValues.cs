/*
 * Holds default class and property names for scanning, joined into regular-expression
 * alternations; ClassNameRegexPattern is the child filter the resource connector passes to
 * GetChildren.
 */
namespace welvanix.technologies.activeDirectory.constants
{
    using welvanix.core.framework.attributes;

    [PocoClass]
    public static class ActiveDirectoryScanConfigurationDefaultValues
    {
        public const string UserClassName = "user";

        public const string GroupManagedServiceAccountClassName = "msDS-GroupManagedServiceAccount";

        public const string ContactClassName = "contact";

        public const string ForeignSecurityPrincipalClassName = "foreignSecurityPrincipal";

        public const string ComputerClassName = "computer";

        public const string GroupClassName = "group";

        public const string ContainerClassName = "container";

        public const string OrganizationalUnitClassName = "organizationalUnit";

        public const string DomainDnsClassName = "domainDNS";

        /// <summary>
        /// Ten class names joined by |; msExchSystemObjectsContainer and builtinDomain appear only
        /// as literals here, and the foreignSecurityPrincipal literal equals its constant. None of
        /// the alternatives is anchored.
        /// </summary>
        public const string ClassNameRegexPattern =
            UserClassName + "|" + GroupClassName + "|" + ComputerClassName + "|" + ContactClassName + "|"
            + "foreignSecurityPrincipal" + "|" + ContainerClassName + "|" + "msExchSystemObjectsContainer" + "|"
            + OrganizationalUnitClassName + "|" + DomainDnsClassName + "|" + "builtinDomain";

        /// <summary>
        /// Only dc, cn and sn carry ^ and $, so they match those exact names; the rest are
        /// unanchored, so under a substring search member also matches memberOf. Adjacent literals
        /// join into one alternation, e.g. physicalDeliveryOfficeName|employeeNumber|employeeId.
        /// </summary>
        public const string PropertyNameRegexPattern =
            "^dc$|" + "^cn$|" + "^sn$|" + "extensionAttribute2|" + "extensionAttribute6|" + "givenName|"
            + "displayName|" + "description|" + "distinguishedName|" + "groupType|" + "mail|" + "memberOf|"
            + "member|" + "sAMAccountName|" + "objectClass|" + "objectSid|" + "objectGUID|" + "primaryGroupID|"
            + "userAccountControl|" + "pwdLastSet|" + "lastLogonTimestamp|" + "accountExpires|" + "Interactive|"
            + "streetAddress|" + "telephoneNumber|" + "postalCode|" + "physicalDeliveryOfficeName" + "|employeeNumber|employeeId";
    }
}
