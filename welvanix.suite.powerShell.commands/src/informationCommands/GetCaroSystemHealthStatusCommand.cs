/*
 * Reads the system health status without a logged-in session and writes it as one SystemHealthData
 * object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.system;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets caro system health status
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroSystemHealthStatus")]
    [OutputType(typeof(SystemHealthData))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetCaroSystemHealthStatusCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The empty anonymous object means no session id is sent. The last argument is a fixed
            // false, while Get-CaroVersion forwards its SkipCertificateCheck switch in that
            // position.
            var version = CreateWebApiCall().InvokeResult<SystemHealthData>("information/system-health", "GET", new { }, true, null!, false);
            WriteObject(version);
        }
    }
}
