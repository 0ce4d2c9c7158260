/*
 * Holds fixed values: a default id of -1 for the root resource data, the Member and Guest user
 * types, the enterprise application tag and the global administrator role template id.
 */
namespace welvanix.technologies.m365.constants
{
    public static class M365PropertyValues
    {
        public const int RootResourceDataDefaultId = -1;
        public const string UserTypeMember = "Member";
        public const string UserTypeGuest = "Guest";

        public const string EnterpriseApplicationTag = "WindowsAzureActiveDirectoryIntegratedApp";
        
        public const string GlobalAdminRoleTemplateId = "62e90394-69f5-4237-9190-012177145e10";
    }
}
