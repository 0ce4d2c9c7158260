namespace welvanix.technologies.m365.constants
{
    /// <summary>
    /// Object types of Entra ID resources, in the layout the other connectors use: 0x40000000 marks a
    /// container, 0x20000000 an object, the low bits its kind (0x100 user, 0x200 group, 0x400 device).
    /// </summary>
    public static class ResourceTypes
    {
        public const int EntraIdTenantDirectory = 0x40000001;
        public const int EntraIdResourceDirectory = 0x40000000;
        public const int EntraIdUsersDirectory = 0x20000100;
        public const int EntraIdSecurityGroupsDirectory = 0x20000200;
        public const int EntraIdDeviceDirectory = 0x20000400;
        public const int EntraIdApplicationDirectory = 0x20000800;
        public const int EntraIdEnterpriseApplicationDirectory = 0x20004000;
        public const int EntraIdLicensesDirectory = 0x20008000;
    }
}
