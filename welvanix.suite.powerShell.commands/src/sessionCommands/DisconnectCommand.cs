/*
 * Ends the current session by sending DELETE to session/login with its session id, then clears the
 * session and writes the server's boolean answer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.sessionCommands {
    /// <summary>
    ///     Close an existing session
    /// </summary>
    [Cmdlet(VerbsCommunications.Disconnect, "CARO")]
    [OutputType(typeof(bool))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class DisconnectCommand : SessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            var result = CreateWebApiMethodCall().InvokeResult<bool>(
                "session/login",
                "DELETE",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // CaroSession is cleared only after the call returns; an exception from the DELETE
            // leaves it set.
            CaroSession = null;

            WriteObject(result);
        }
    }
}
