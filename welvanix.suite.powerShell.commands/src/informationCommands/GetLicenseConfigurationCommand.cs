/*
 * Fetches the license configuration without a session and writes it as one untyped object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets caro license configuration
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroLicenseConfiguration")]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetLicenseConfigurationCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // Sends no session id and a fixed false in the certificate-check position, so this
            // cmdlet never reads the SkipCertificateCheck switch.
            var version = CreateWebApiCall().InvokeResult<object>("information/license/configuration", "GET", new { }, true, null!, false);
            WriteObject(version);
        }
    }
}
