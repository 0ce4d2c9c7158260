namespace welvanix.technologies.m365.constants
{
    /// <summary>
    /// Constants for depended app ids
    /// </summary>
    public static class M365AppIds
    {        
        /// <summary>
        /// Microsoft Graph API application ID
        /// </summary>
        public const string GraphApi = "00000003-0000-0000-c000-000000000000";
    }
}
