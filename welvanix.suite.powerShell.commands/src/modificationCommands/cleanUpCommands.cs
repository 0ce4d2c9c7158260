/*
 * Holds two cmdlets that drive modifications through the web API, each passing the current session
 * id from CaroSession. The first attaches a query object to an existing modification. The second
 * creates a modification, attaches the query, requests plan preparation and then starts execution.
 * With WaitForCompletion it also polls preparation and then execution, each bounded by
 * WaitSeconds. Every step after creation depends on the integer id returned by the first call, and
 * the execution poll depends on the Guid returned when execution starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Management.Automation;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;

namespace welvanix.suite.powerShell.commands.modificationCommands
{
    /// <summary>
    /// Attaches a query to a modification that already exists and writes the boolean the server
    /// returns.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "CaroCleanUpModificationByQuery")]
    [OutputType(typeof(bool))]
    public class AddCaroCleanUpModificationByQueryCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public PSObject QueryObject { get; set; }

        [Parameter(Mandatory = true)]
        public Guid SourceToolCollectionId { get; set; }

        [Parameter(Mandatory = true)]
        public int ModificationId { get; set; }

        protected override void ProcessRecord()
        {
            WebApiMethodCall methodCall = this.CreateWebApiMethodCall();
            // The PSObject is converted to a dynamic value and sent as the POST body, and the
            // source tool collection id travels next to the session id.
            bool result = methodCall.InvokeResult<bool>(
                $"modifications/{this.ModificationId}/query-actions", 
                "POST", 
                new { SessionId = CaroSession.UserToken.Session.SessionId, SourceToolCollectionId },
                true, 
                this.ConvertToDynamic(QueryObject), 
                CaroSession.SkipCertificateCheck
            );
            this.WriteObject(result);
        }
    }

    [Cmdlet(VerbsLifecycle.Start, "CaroCleanUp")]
    [OutputType(typeof(Guid))]
    public class StartCaroCleanUpCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public PSObject QueryObject { get; set; }

        [Parameter(Mandatory = true)]
        public ModificationStartData StartTime { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter WaitForCompletion { get; set; } = false;

        /// <summary>
        /// Each of the two polling loops gets its own WaitSeconds budget, so with the default of
        /// 120 the cmdlet can wait roughly 240 seconds plus its fixed pauses.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int WaitSeconds { get; set; } = 120;

        /// <summary>
        /// The same nullable value is sent when the modification is created and again as
        /// SourceToolCollectionId when the query is attached.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid? TaskPipelineId { get; set; }

        [Parameter(Mandatory = true)]
        public int[] ScanIds { get; set; }
        [Parameter(Mandatory = true)]
        public int[] AnalysisIds { get; set; }

        protected override void ProcessRecord()
        {
            WebApiMethodCall methodCall;
            // The PUT creates the modification, and the returned id is built into every later URL.
            int modificationId = this.CreateWebApiMethodCall().InvokeResult<int>(
                "modifications",
                "PUT",
                new { SessionId = CaroSession.UserToken.Session.SessionId, TaskPipelineId, ScanIds, AnalysisIds },
                true,
                null,
                CaroSession.SkipCertificateCheck);
            Thread.Sleep(2000);
            bool queryActionResult = this.CreateWebApiMethodCall().InvokeResult<bool>(
                $"modifications/{modificationId}/query-actions",
                "POST",
                new { SessionId = CaroSession.UserToken.Session.SessionId, SourceToolCollectionId = TaskPipelineId },
                true,
                this.ConvertToDynamic(QueryObject),
                CaroSession.SkipCertificateCheck);

            // Guid.Empty is what the caller sees whenever no execution id is kept.
            Guid result = Guid.Empty;
            if (queryActionResult)
            {
                Thread.Sleep(2000);
                methodCall = this.CreateWebApiMethodCall();
                Boolean ok = methodCall.InvokeResult<bool>(
                    $"modifications/{modificationId}/plan/preparation",
                    "PUT",
                    new { SessionId = CaroSession.UserToken.Session.SessionId },
                    true,
                    null,
                    CaroSession.SkipCertificateCheck);
                if (this.WaitForCompletion.IsPresent)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // The first GET runs before the loop so that an immediate Created status skips
                    // polling entirely.
                    var preparationResult = methodCall.InvokeResult<Dictionary<Guid, Guid[]>>(
                        $"modifications/{modificationId}/plan/preparation",
                        "GET",
                        new { SessionId = CaroSession.UserToken.Session.SessionId },
                        true,
                        null,
                        CaroSession.SkipCertificateCheck);
                    // The HTTP status code of the last call is kept as text next to the
                    // preparation map, and the loop tests that text.
                    dynamic status = new { Status = methodCall.LastStatusCode.ToString(), Value = preparationResult };
                    // For example, with WaitSeconds 120 and a 1-second sleep, this polls about 120
                    // times unless the status text becomes "Created" first.
                    while (sw.Elapsed.TotalSeconds < WaitSeconds && status?.Status != "Created")
                    {
                        Thread.Sleep(1000);
                        preparationResult = methodCall.InvokeResult<Dictionary<Guid, Guid[]>>(
                            $"modifications/{modificationId}/plan/preparation",
                            "GET",
                            new { SessionId = CaroSession.UserToken.Session.SessionId },
                            true,
                            null,
                            CaroSession.SkipCertificateCheck);
                        // The session is refreshed with the same method call after every poll.
                        this.RefreshSession(methodCall);
                        status = new { Status = methodCall.LastStatusCode.ToString(), Value = preparationResult };
                    }
                    if (status.Status != "Created")
                    {
                        ok = false;
                    }
                }

                Thread.Sleep(2000);
                methodCall = this.CreateWebApiMethodCall();
                // StartTime is sent as the body, and the returned Guid identifies the execution
                // queried below.
                result = methodCall.InvokeResult<Guid>(
                    $"modifications/{modificationId}/execution",
                    "PUT",
                    new { SessionId = CaroSession.UserToken.Session.SessionId },
                    true,
                    StartTime,
                    CaroSession.SkipCertificateCheck);
                Thread.Sleep(2000);
                if (this.WaitForCompletion.IsPresent)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    var status = methodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                        $"modifications/{modificationId}/execution/{result}",
                        "GET",
                        new { SessionId = CaroSession.UserToken.Session.SessionId },
                        true,
                        null,
                        CaroSession.SkipCertificateCheck);
                    // Polling continues only while the returned state is below Executing, so a
                    // null status stops the loop because the lifted comparison is false.
                    while (sw.Elapsed.TotalSeconds < WaitSeconds && status?.ExecutionState < ExecutionStates.Executing)
                    {
                        Thread.Sleep(1000);
                        status = methodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                            $"modifications/{modificationId}/execution/{result}",
                            "GET",
                            new { SessionId = CaroSession.UserToken.Session.SessionId },
                            true,
                            null,
                            CaroSession.SkipCertificateCheck);
                        this.RefreshSession(methodCall);
                    }
                    // A state of Waiting or lower after the timeout discards the execution id. A
                    // null status compares false, so the Guid is kept.
                    if (status?.ExecutionState <= ExecutionStates.Waiting)
                    {
                        result = Guid.Empty;
                    }
                }
            }
            else
            {
                // A failed query attachment skips preparation and execution entirely.
                result = Guid.Empty;
            } 
            // Writes the execution Guid, or Guid.Empty when any branch above cleared or never set
            // it.
            this.WriteObject(result);
        }
    }
}
