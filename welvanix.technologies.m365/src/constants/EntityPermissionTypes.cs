/*
 * Names nine Entra ID entity kinds as camel-case string keys in the style of Graph collection
 * names, such as users, servicePrincipals, subscribedSkus and directoryRoles.
 */
namespace welvanix.technologies.m365.constants
{
    public static class EntityPermissionTypes
    {
        public const string Users = "users";
        public const string Groups = "groups";
        public const string Applications = "applications";
        public const string OrgContacts = "orgContacts";
        public const string Devices = "devices";
        public const string ServicePrincipals = "servicePrincipals";
        public const string SubscribedSkus = "subscribedSkus";
        public const string Subscriptions = "subscriptions";
        public const string DirectoryRoles = "directoryRoles";
    }
}
