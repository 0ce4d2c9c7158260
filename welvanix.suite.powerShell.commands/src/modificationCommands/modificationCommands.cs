/*
 * PowerShell cmdlets that drive a web API for modifications. Each one builds a call with
 * CreateWebApiMethodCall, passes the current CaroSession session id in the query object, and
 * writes the deserialized response to the pipeline. The integer id returned by
 * New-CaroModification is the key the other cmdlets put into their request paths.
 * New-CaroModificationPlan and Start-CaroModificationExecution can also poll a GET endpoint once a
 * second, up to a WaitSeconds limit timed by a stopwatch, and they call RefreshSession on the same
 * call object after each poll.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System;
using System.Management.Automation;
using welvanix.core.framework.constants.tasks;
using System.Collections.Generic;
using welvanix.suite.webApi.data;
using welvanix.core.framework.data.tasks;
using welvanix.suite.core.data;
using System.Diagnostics;
using System.Threading;

namespace welvanix.suite.powerShell.commands.modificationCommands {
    /// <summary>
    /// Posts the supplied actions to one modification and writes the boolean the server returns.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "CaroCleanUpModification")]
    [OutputType(typeof(object))]
    public class AddCaroCleanUpModification : SessionCommand {

        [Parameter(Mandatory = true)]
        public PSObject[] ModifyActions { get; set; }

        [Parameter(Mandatory = true)]
        public int ModificationId {
            get;
            set;
        }

        protected override void ProcessRecord() {

            var call = CreateWebApiMethodCall();

            // The PowerShell objects are converted before sending, and they become the POST body,
            // which is the fifth argument of InvokeResult.
            var data = ConvertToDynamic(ModifyActions);

            var result = call.InvokeResult<bool>($"modifications/{ModificationId}/actions", "POST", new { SessionId = CaroSession.UserToken.Session.SessionId }, true, data, CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsCommon.Get, "CaroModificationId")]
    [OutputType(typeof(int))]
    public class GetCaroModificationIdCommand : SessionCommand {

        [Parameter(Mandatory = true)]
        public Guid ExecutionId {
            get;
            set;
        }

        protected override void ProcessRecord() {

            // Reads the pipeline configuration stored for an execution and keeps only its
            // ModificationId; the property chain has no null checks, so the response must contain
            // a ModificationConfiguration.
            var result = CreateWebApiMethodCall().InvokeResult<PipelineConfigurationData>(
                $"tools/parameters/{ExecutionId}",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId }, true,
                null,
                CaroSession.SkipCertificateCheck)
                .ModificationConfiguration.ModificationId;

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsCommon.Get, "CaroModificationCount")]
    [OutputType(typeof(int))]
    public class GetCaroModificationCountCommand : SessionCommand {

        [Parameter(Mandatory = true)]
        public int ModificationId {
            get;
            set;
        }

        protected override void ProcessRecord() {


            // Returns the count that the server reports for the modification's count route.
            var result = CreateWebApiMethodCall().InvokeResult<int>(
                $"modifications/{ModificationId}/count",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true, null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsCommon.Get, "CaroModificationPlan")]
    [OutputType(typeof(object))]
    public class GetCaroModificationPlanCommand : SessionCommand {

        [Parameter(Mandatory = true)]
        public int ModificationId {
            get;
            set;
        }

        protected override void ProcessRecord() {

            var call = CreateWebApiMethodCall();

            // This reads the same preparation route that New-CaroModificationPlan polls after its
            // PUT.
            var result = call.InvokeResult<Dictionary<Guid, Guid[]>>(
                $"modifications/{ModificationId}/plan/preparation", "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true, null,
                CaroSession.SkipCertificateCheck);

            // The last status code is written next to the plan map, because the status code tells
            // whether preparation is finished; New-CaroModificationPlan waits for the name
            // "Created".
            WriteObject(new { call.LastStatusCode, result });

        }
    }

    [Cmdlet(VerbsCommon.Get, "CaroExecutionStatus")]
    [OutputType(typeof(TaskPipelineExecutionStatusData))]
    public class GetCaroExecutionStatusCommand: SessionCommand {

        [Parameter(Mandatory = true)]
        public int ModificationId {
            get;
            set;
        }

        [Parameter(Mandatory = true)]
        public Guid ModificationExecutionId {
            get;
            set;
        }

        protected override void ProcessRecord()
        {

            // Same GET that Start-CaroModificationExecution uses for polling, exposed so a caller
            // can poll by hand with the Guid that Start returns.
            var result = CreateWebApiMethodCall().InvokeResult<TaskPipelineExecutionStatusData>(
                $"modifications/{ModificationId}/execution/{ModificationExecutionId}", "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true, null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsLifecycle.Start, "CaroModificationExecution")]
    [OutputType(typeof(Guid))]
    public class StartCaroModificationExecutionCommand : SessionCommand {

        [Parameter(Mandatory = true)]
        public int ModificationId {
            get;
            set;
        }

        /// <summary>
        /// Sent unchanged as the PUT body that starts the execution.
        /// </summary>
        [Parameter(Mandatory = true)]
        public ModificationStartData StartTime {
            get;
            set;
        }

        /// <summary>
        /// Compared with elapsed seconds, so the default allows up to 2000 seconds of polling.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int WaitSeconds {
            get;
            set;
        } = 2000;

        [Parameter(Mandatory = false)]
        public SwitchParameter WaitForCompletion {
            get;
            set;
        } = false;

        protected override void ProcessRecord() {

            var call = CreateWebApiMethodCall();

            // The PUT returns the Guid of the new execution, which the polling requests below put
            // in their paths.
            var result = call.InvokeResult<Guid>(          
                 $"modifications/{ModificationId}/execution", "PUT",
                 new { SessionId = CaroSession.UserToken.Session.SessionId },
                 true, StartTime,
                 CaroSession.SkipCertificateCheck);

            // This two-second pause runs even without WaitForCompletion, so every start takes at
            // least two seconds.
            Thread.Sleep(2000);

            if (WaitForCompletion.IsPresent)
            {

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var executionStatus =  call.InvokeResult<TaskPipelineExecutionStatusData>(
                    $"modifications/{ModificationId}/execution/{result}", "GET",
                    new { SessionId = CaroSession.UserToken.Session.SessionId },
                    true, 
                    null,
                    CaroSession.SkipCertificateCheck);


                // Polling stops at the time limit or when the state reaches Succeeded or higher. A
                // null status makes the lifted comparison false, which also ends the loop. For
                // example, with WaitSeconds 10 and a state that stays below Succeeded, about ten
                // one-second polls run before the loop exits.
                while (stopwatch.Elapsed.TotalSeconds < WaitSeconds && executionStatus?.ExecutionState < ExecutionStates.Succeeded)
                {
                    Thread.Sleep(1000);
                    executionStatus = call.InvokeResult<TaskPipelineExecutionStatusData>(
                                   $"modifications/{ModificationId}/execution/{result}", "GET",
                                   new { SessionId = CaroSession.UserToken.Session.SessionId },
                                 true, null,
                             CaroSession.SkipCertificateCheck);

                    // The session is refreshed only inside the loop, after each poll.
                    RefreshSession(call);
                }

                // A run still at or below Executing when the loop ends is reported as Guid.Empty
                // instead of its id; a null status keeps the real Guid.
                if (executionStatus?.ExecutionState <= ExecutionStates.Executing)
                    result = Guid.Empty;
            }

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsCommon.New, "CaroModificationPlan")]
    [OutputType(typeof(bool))]
    public class NewCaroModificationPlanCommand : SessionCommand {

        [Parameter(Mandatory = true)]
        public int ModificationId { get; set; }

        /// <summary>
        /// Upper bound in seconds for the preparation polling below.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int WaitSeconds { get; set; } = 300;

        [Parameter(Mandatory = false)]
        public SwitchParameter WaitForCompletion { get; set; } = false;

        protected override void ProcessRecord() {

            var call = CreateWebApiMethodCall();

            // Starts plan preparation; the returned bool stays the output unless waiting below
            // changes it.
            var result = call.InvokeResult<bool>(
                $"modifications/{ModificationId}/plan/preparation", "PUT",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true, null,
                CaroSession.SkipCertificateCheck);

            if (WaitForCompletion.IsPresent) {

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var status = call.InvokeResult<Dictionary<Guid, Guid[]>>(
                    $"modifications/{ModificationId}/plan/preparation", "GET",
                    new { SessionId = CaroSession.UserToken.Session.SessionId },
                    true, null,
                    CaroSession.SkipCertificateCheck);

                // Readiness is judged only by the name of the last status code, not by the
                // returned map. Building it as a dynamic anonymous object lets the loop compare
                // Status with a string.
                dynamic callData = new { Status = call.LastStatusCode.ToString(), Result = status };

                // Keeps polling once a second until the GET answers with the status name "Created"
                // or WaitSeconds runs out.
                while (stopwatch.Elapsed.TotalSeconds < WaitSeconds && callData?.Status != "Created") {

                    Thread.Sleep(1000);

                    status = call.InvokeResult<Dictionary<Guid, Guid[]>>(
                        $"modifications/{ModificationId}/plan/preparation", "GET",
                        new { SessionId = CaroSession.UserToken.Session.SessionId },
                        true, null,
                        CaroSession.SkipCertificateCheck);

                    RefreshSession(call);

                    // Rebuilt after every poll so that the loop condition sees the newest status
                    // code.
                    callData = new { Status = call.LastStatusCode.ToString(), Result = status };
                }

                // If "Created" never came, false is written even when the PUT had returned true.
                if (callData?.Status != "Created")
                    result = false;
            }

            WriteObject(result);
        }
    }

    [Cmdlet(VerbsCommon.New, "CaroModification")]
    [OutputType(typeof(int))]
    public class NewModificationCommand : SessionCommand {

        /// <summary>
        /// The null default is sent unchanged along with the arrays.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid? taskPipelineId { get; set; }

        [Parameter(Mandatory = true)]
        public int[] scanIds { get; set; }

        [Parameter(Mandatory = true)]
        public int[] analysisIds { get; set; }

        protected override void ProcessRecord() {

            // The pipeline id and both id arrays go into the query object beside SessionId, and no
            // body is sent; the server answers with the new modification id.
            var result = CreateWebApiMethodCall().InvokeResult<int>($"modifications", "PUT",
                new { SessionId = CaroSession.UserToken.Session.SessionId, taskPipelineId, scanIds, analysisIds },
                true, null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }

    }
}
