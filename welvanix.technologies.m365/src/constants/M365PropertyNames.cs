/*
 * Collects camel-case property names used for Entra ID objects and their relations, such as
 * members, owners, owned, managed and registered devices, manager, assigned licenses and sign-in
 * activity. Their spelling follows Graph property names like displayName and appRoleAssignments,
 * so they line up with the data Graph returns.
 */
namespace welvanix.technologies.m365.constants
{
    public static class M365PropertyNames
    {
        public const string Id = "id";
        public const string EntraId = "entraId";
        public const string Tenant = "tenant";
        public const string DisplayName = "displayName";
        public const string Member = "member";
        public const string Members = "members";
        public const string Owners = "owners";
        public const string OwnedDevices = "ownedDevices";
        public const string ManagedDevices = "managedDevices";
        public const string RegisteredDevices = "registeredDevices";

        public const string RegisteredOwners = "registeredOwners";
        public const string AdditionalData = "additionalData";
        public const string SignInActivity = "signInActivity";
        public const string AssignedLicenses = "assignedLicenses";
        public const string AppRoleAssignments = "appRoleAssignments";
        public const string Manager = "manager";
        public const string Tag = "tag";
    }
}
