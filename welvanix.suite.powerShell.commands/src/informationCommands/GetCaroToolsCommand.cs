/*
 * Lists the tools available to the current session and writes each ToolInformationData to the
 * pipeline separately.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.core.data;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets available tools
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroTools")]
    [OutputType(typeof(ToolInformationData[]))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetCaroToolsCommand : SessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The session id and the certificate-check flag are taken from the stored session, so
            // a prior Connect-CARO is required.
            var tools = CreateWebApiMethodCall().InvokeResult<ToolInformationData[]>(
                "information/tools",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // Enumerating sends one pipeline object per tool, so downstream commands receive tools
            // individually. An empty array writes nothing, and a null result makes the foreach
            // throw a NullReferenceException.
            foreach (var tool in tools) WriteObject(tool);
        }
    }
}
