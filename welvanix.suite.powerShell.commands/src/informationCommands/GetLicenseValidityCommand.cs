/*
 * Reports license validity as a single LicenseValidityData object read from
 * information/license/validity, without a session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.licenses;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets license validity
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroLicenseValidity")]
    [OutputType(typeof(LicenseValidityData))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetLicenseValidityCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // No session id is sent, and certificate checking is not skippable here because the
            // last argument is a literal false.
            var result = CreateWebApiCall().InvokeResult<LicenseValidityData>("information/license/validity", "GET", new { }, true, null!, false);
            // Written unchanged, so callers inspect the returned object's fields themselves.
            WriteObject(result);
        }
    }
}
