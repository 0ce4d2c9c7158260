/*
 * Queries the same information/tools endpoint as Get-CaroTools, using the session id, and writes
 * each returned ToolInformationData one by one under the cmdlet name
 * Get-CaroCollectionIDFromExecutionTool.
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
    [Cmdlet(VerbsCommon.Get, "CaroCollectionIDFromExecutionTool")]
    [OutputType(typeof(ToolInformationData[]))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public class GetCaroToolsExecutionToolCollectionIdCommand : SessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The path, verb and arguments match Get-CaroTools exactly, so both cmdlets get the
            // same tool list for the same session.
            var tools = CreateWebApiMethodCall().InvokeResult<ToolInformationData[]>(
                "information/tools",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // There is one WriteObject per element, so an empty array produces no output.
            foreach (var tool in tools) WriteObject(tool);
        }
    }
}
