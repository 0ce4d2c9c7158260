/*
 * Lists every tool execution visible to the current session and emits each
 * TaskPipelineExecutionStatusData on its own.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Gets all executions
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroAllExecution")]
    [OutputType(typeof(TaskPipelineExecutionStatusData[]))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetAllExecutionCommand : SessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // Same endpoint as Get-CaroExecution but without an id in the path, and the answer is
            // deserialized as an array.
            var executions = CreateWebApiMethodCall().InvokeResult<TaskPipelineExecutionStatusData[]>(
                "tools/execution",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // One object is written per execution, so an empty array writes nothing.
            foreach (var execution in executions) WriteObject(execution);
        }
    }
}
