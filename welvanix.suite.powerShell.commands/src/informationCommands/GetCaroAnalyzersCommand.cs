/*
 * Fetches the latest analyzers from the information/analyzers endpoint for the logged-in session
 * and writes the answer as one untyped object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets latest available analyzers
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroAnalyzers")]
    [OutputType(typeof(object))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetCaroAnalyzersCommand : SessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The session id and the certificate-check setting both come from the stored session,
            // not from parameters of this cmdlet. null! fills the argument slot that Connect-CARO
            // uses for its login data.
            var tools = CreateWebApiMethodCall().InvokeResult<object>(
                "information/analyzers",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // Written as a single object, whatever shape the server returned.
            WriteObject(tools);
        }
    }
}
