/*
 * Groups fixed texts into four status labels, two certificate options and two caption-and-message
 * pairs, one for a port conflict and one for removal.
 */
namespace welvanix.core.configuration.iis.ui;

/// <summary>
/// Texts of the web client setup page.
/// </summary>
internal static class StringResources
{
    public const string Unknown = "Unknown";
    public const string NotInstalled = "Not installed";
    public const string MisConfigured = "Misconfigured";
    public const string Installed = "Installed";
    public const string ICOptionGenerateLicense = "Create a new self-signed certificate";
    public const string ICOptionAutoLicense = "Select or create a self-signed certificate automatically";
    public const string PortAlreadyInUseCaption = "Port already in use";
    /// <summary>
    /// Phrased as a question, so it suits a yes/no confirmation.
    /// </summary>
    public const string PortAlreadyInUseMessage = "The selected port is already in use by another program. Use it anyway?";
    public const string UninstallWebClientCaption = "Remove web client";
    public const string UninstallWebClientPrompt = "Remove the CARO Suite site and the CARO AppPool from IIS?";
}
