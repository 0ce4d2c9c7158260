/*
 * Names the Windows optional features a web server setup needs, and lists the states a feature can
 * be in. The state names are the words dism.exe reports, with the spaces taken out.
 */
namespace welvanix.core.configuration.constants
{
    /// <summary>
    /// Member names must match the dism state text with its spaces removed, because
    /// WindowsFeaturesService parses that text with Enum.TryParse. Unknown is used for any feature
    /// missing from dism's output.
    /// </summary>
    public enum WindowsFeatureState
    {
        Unknown = 0,
        DisablePending = 1,
        Disabled = 2,
        EnablePending = 3,
        Enabled = 4
    }

    /// <summary>
    /// Each value is a feature name in the form dism expects. The same twelve names are spelled out
    /// in WindowsFeaturesService.RequiredFeatures.
    /// </summary>
    public static class WindowsFeatures
    {
        public const string IIS_WebServerRole = "IIS-WebServerRole";
        public const string IIS_WebServer = "IIS-WebServer";
        public const string IIS_RequestFiltering = "IIS-RequestFiltering";
        public const string IIS_NetFxExtensibility45 = "IIS-NetFxExtensibility45";
        public const string IIS_StaticContent = "IIS-StaticContent";
        public const string IIS_DefaultDocument = "IIS-DefaultDocument";
        public const string IIS_ASPNET45 = "IIS-ASPNET45";
        public const string IIS_ISAPIExtensions = "IIS-ISAPIExtensions";
        public const string IIS_ISAPIFilter = "IIS-ISAPIFilter";
        public const string IIS_ManagementConsole = "IIS-ManagementConsole";
        public const string IIS_WindowsAuthentication = "IIS-WindowsAuthentication";
        public const string NetFx4Extended_ASPNET45 = "NetFx4Extended-ASPNET45";
    }
}
