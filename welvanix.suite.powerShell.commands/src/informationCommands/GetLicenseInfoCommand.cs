/*
 * Retrieves license information as a LicenseInfoData object from information/license/info, with no
 * login required.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.licenses;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets license information
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroLicenseInfo")]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetLicenseInfoCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // A fixed false goes in the last position, where Get-CaroVersion passes its switch.
            // The empty anonymous object means no session id accompanies the request.
            var result = CreateWebApiCall().InvokeResult<LicenseInfoData>("information/license/info", "GET", new { }, true, null!, false);
            WriteObject(result);
        }
    }
}
