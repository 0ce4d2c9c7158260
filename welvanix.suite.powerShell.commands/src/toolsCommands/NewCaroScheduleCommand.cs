/*
 * Creates a scheduled execution of one or more tools and returns its id, and can optionally wait
 * for it to finish. The tool configuration and schedule form a ToolStartConfigurationData sent to
 * tools/schedule with the session id, tool ids, name, description, manual-start flag and optional
 * collection id. The PUT repeats until it returns a non-empty Guid or 100 attempts are spent. With
 * WaitForCompletion, the execution is polled once a second until it succeeds, fails or WaitSeconds
 * runs out; any failure goes through WriteError and no id is written.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.constants.tasks;
using System.Threading;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Start a new execution (Scheduler needs to be running)
    /// </summary>
    [Cmdlet(VerbsCommon.New, "CaroScheduleTask")]
    [OutputType(typeof(System.Guid))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class NewCaroScheduleCommand : SessionCommand {
        /// <summary>
        ///     get/set tool execution ids
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public string[] ToolIds { get; set; }

        /// <summary>
        ///     get/set tool execution configuration
        /// </summary>
        [Parameter(Mandatory = true, Position = 2, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public PSObject ToolConfiguration { get; set; }

        /// <summary>
        ///     get/set task schedule
        /// </summary>
        [Parameter(Mandatory = true, Position = 3, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public TaskScheduleData TaskSchedule { get; set; }

        /// <summary>
        ///     get/set name
        /// </summary>
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        /// <summary>
        ///     get/set Desctiption
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Description { get; set; } = "Automatic Creation with PS";

        /// <summary>
        ///     get/set isManuallyStarted
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool IsManuallyStarted { get; set; }

        /// <summary>
        ///     get/set collection id
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid? ToolCollectionId { get; set; }

        /// <summary>
        ///     get/set wait for completion
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter WaitForCompletion { get; set; } = false;

        /// <summary>
        ///     Total waiting time
        /// </summary>
        [Parameter(Mandatory = false)]
        public int WaitSeconds { get; set; } = 3600;

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // Parameters and schedule travel together as the fifth argument of the PUT, while the
            // identifying values go in the anonymous object.
            var toolStartConfiguration = new ToolStartConfigurationData {
                Parameters = ConvertToDynamic(ToolConfiguration),
                Schedule = TaskSchedule
            };

            // This one call object serves the scheduling attempts and the status polling, and is
            // also passed to RefreshSession.
            var webApiMethodCall = CreateWebApiMethodCall();

            // Try Send 100 times, then Error
            var executionId = Guid.Empty;

            // Guid.Empty marks an attempt that produced no execution, and at most 100 attempts are
            // made.
            for (var retries = 0; retries < 100; retries++) {
                executionId = webApiMethodCall.InvokeResult<Guid>(
                    "tools/schedule",
                    "PUT",
                    new {
                        SessionId = CaroSession.UserToken.Session.SessionId,
                        ToolIds = ToolIds,
                        Name = Name,
                        Description = Description,
                        IsManuallyStarted = IsManuallyStarted,
                        ToolCollectionId = ToolCollectionId
                    },
                    true,
                    toolStartConfiguration,
                    CaroSession.SkipCertificateCheck
                );

                // Each attempt, the successful one included, is followed by a two-second pause, so
                // 100 empty answers take at least 100 × 2 s = 200 s before the error below.
                Thread.Sleep(2000);

                if (Guid.Empty != executionId) break;
            }

            // After 100 empty results, the error id lists the tool ids joined by ";", so ToolIds a
            // and b give "Tool a;b".
            if (Guid.Empty == executionId) {
                WriteError(
                    new ErrorRecord(
                        new Exception($"Error during start of {Name}. See 'CARO.LOG'"),
                        $"Tool {String.Join(";", ToolIds)}",
                        ErrorCategory.InvalidResult, null
                    )
                );

                return;
            }

            // Without WaitForCompletion, the id is written as soon as scheduling returns a
            // non-empty Guid.
            if (WaitForCompletion.IsPresent) {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                TaskPipelineExecutionStatusData executionStatus = null;
                // The status starts as null, so the loop runs whenever WaitSeconds is positive,
                // and the first poll comes after one second. With WaitSeconds 0 or less the loop
                // is skipped, the status stays null and the check below reports an error. The
                // default of 3600 allows at most about 3600 polls.
                while ((stopWatch.Elapsed.TotalSeconds < WaitSeconds) && (executionStatus?.ExecutionState != ExecutionStates.Succeeded)) {
                    // wait 1 seconds
                    Thread.Sleep(1000);

                    // refresh execution status
                    executionStatus = webApiMethodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                        $"tools/execution/{executionId}",
                        "GET",
                        new { SessionId = CaroSession.UserToken.Session.SessionId },
                        true,
                        null!,
                        CaroSession.SkipCertificateCheck
                    );

                    // Failed ends the wait at once instead of polling until the time limit.
                    if (executionStatus?.ExecutionState == ExecutionStates.Failed)
                        // stop directly on cancel
                        break;

                    // Called on every loop pass that did not end in Failed, including the pass
                    // that first sees Succeeded.
                    RefreshSession(webApiMethodCall);
                }

                // Covers three cases: Failed, a timeout with any other last state, and no poll at
                // all, where the null state formats as an empty error id.
                if (executionStatus?.ExecutionState != ExecutionStates.Succeeded) {
                    executionId = Guid.Empty;
                    WriteError(
                        new ErrorRecord(
                            new Exception($"Error during execution of {Name}. See 'CARO.LOG'"),
                            $"{executionStatus?.ExecutionState}",
                            ErrorCategory.InvalidResult, null
                        )
                    );

                    return;
                }
            }

            WriteObject(executionId);
        }
    }
}
