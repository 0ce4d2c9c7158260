/*
 * Fixed ids for the containers that group Entra ID objects, such as users, guest users, roles, app
 * registrations, licenses and service plans. Ids made of several words use hyphens instead of
 * spaces, for example Guest-Users and Organizational-Contacts.
 */
namespace welvanix.technologies.m365.constants
{
    public static class EntraIdContainerIds
    {
        public const string UsersContainerId = "Users";
        public const string GuestUsersContainerId = "Guest-Users";
        public const string GroupsContainerId = "Groups";
        public const string RolesContainerId = "Roles";
        public const string ApplicationsContainerId = "Applications";
        public const string AppRegistrationsContainerId = "App-Registrations";
        public const string DevicesContainerId = "Devices";
        public const string OrgContactsContainerId = "Organizational-Contacts";
        public const string LicensesContainerId = "Licenses";
        public const string ServicePlansContainerId = "Service-Plans";
        public const string SubscriptionsContainerId = "Subscriptions";
    }
}
