/*
 * Asks the server for its version string through CreateWebApiCall, without a logged-in session,
 * and writes the string as it comes back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets caro version
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroVersion")]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetCaroVersionCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            var webApiMethodCall = CreateWebApiCall();
            // Unlike the other session-less information cmdlets here, this one forwards the
            // SkipCertificateCheck switch instead of a fixed false.
            var skipServerCertificateCheck = SkipCertificateCheck.IsPresent;
            var version = webApiMethodCall.InvokeResult<string>(
                "information/version",
                "GET",
                new { },
                true,
                null!,
                skipServerCertificateCheck
            );
            WriteObject(version);
        }
    }
}
