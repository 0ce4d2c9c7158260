/*
 * Fetches the status of a single execution, addressed by the id given or piped to
 * ToolCollectionId, and writes one TaskPipelineExecutionStatusData per input record.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Gets the execution summary for a execution
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroExecution")]
    [OutputType(typeof(TaskPipelineExecutionStatusData))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetCaroExecutionCommand : SessionCommand {
        /// <summary>
        ///     get/set tool execution id
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public Guid ToolCollectionId { get; set; }

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The Guid is formatted into the path in its default hyphenated 32-digit form, as
            // tools/execution/<guid>. The fourth argument is false here, while the polling call in
            // New-CaroScheduleTask passes true for the same endpoint.
            var execution = CreateWebApiMethodCall().InvokeResult<TaskPipelineExecutionStatusData>(
                $"tools/execution/{ToolCollectionId}",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                false,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // A piped list of ids results in one call and one output object per id.
            WriteObject(execution);
        }
    }
}
