/*
 * Holds the fixed template ids, as GUID strings, of the default user role, the default guest user
 * role and the restricted guest user role.
 */
namespace welvanix.technologies.m365.constants
{
    public static class EntraIdRoleTemplateIds
    {
        public const string DefaultUserRoleTemplateId = "a0b1b346-4d3e-4e8b-98f8-753987be4970";
        public const string DefaultGuestUserRoleTemplateId = "10dae51f-b6af-4016-8d66-8c2a99b929b3";
    
        public const string DefaultRestrictedGuestUserRoleTemplateId = "2af84b1e-32c8-42b7-82bc-daa82404023b";
    }
}
