/*
 * Changes ACL inheritance on one file-server object by driving a server-side modification through
 * its lifecycle. After checking the inputs, it creates a modification tied to the scan and adds a
 * single action carrying the object URI and the three inheritance switches. It then plans the
 * modification and starts its execution. If waiting is on, it polls the execution status about
 * once a second, refreshing the session each pass, until the state reaches 2 or the time limit
 * passes. It then writes a ModificationData with the ids and the last status. Each failed step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.suite.powerShell.commands.fileServerCommands
{
    [Cmdlet(VerbsCommon.Set, "CaroInheritanceForFS")]
    [OutputType(typeof(ModificationData))]
    public class SetInheritanceForFileServerCommand : SessionCommand
    {
        [Parameter(Mandatory = true)] public int scanId { get; set; }

        /// <summary>
        /// The default of -1 is rejected by the check below, so the caller has to pass a positive
        /// id.
        /// </summary>
        [Parameter(Mandatory = false)] public int SystemEntryPointId { get; set; } = -1;

        [Parameter(Mandatory = true)] public string ObjectUri { get; set; }

        [Parameter(Mandatory = true)] public string UserComment { get; set; }

        /// <summary>
        /// Defaults to present, so the command waits unless the caller passes
        /// -WaitForCompletion:$false.
        /// </summary>
        [Parameter(Mandatory = false)] public SwitchParameter WaitForCompletion { get; set; } = true;

        /// <summary>
        /// This value is compared against elapsed seconds in the poll loop, so the default of 2000
        /// allows roughly 33 minutes of polling.
        /// </summary>
        [Parameter(Mandatory = false)] public int WaitSeconds { get; set; } = 2000;

        [Parameter(Mandatory = true)] public SetInheritanceOption SetInheritanceOption { get; set; }

        /// <summary>
        /// When omitted, a new Guid is generated and stored in this property before the
        /// modification is created.
        /// </summary>
        [Parameter(Mandatory = false)] public Guid? TaskPipelineId { get; set; }

        /// <summary>
        /// Method to do the action for SetInheritanceCommand
        /// </summary>
        protected override void ProcessRecord()
        {
            // All input checks run before any request, so a rejected call creates nothing on the
            // server.
            if (string.IsNullOrEmpty(ObjectUri))
            {
                throw new ArgumentException("ObjectUri is null or empty", ObjectUri);
            }

            if (string.IsNullOrEmpty(UserComment))
            {
                throw new ArgumentException("UserComment is null or empty", UserComment);
            }

            // Zero and negative ids, including the -1 default, are rejected.
            if (SystemEntryPointId <= 0)
            {
                throw new ArgumentException("SystemEntryPointId is nicht definiert");
            }

            // The pipeline id is sent with the create call and is not used afterwards.
            if (TaskPipelineId == null)
            {
                TaskPipelineId = Guid.NewGuid();
            }

            var webApiMethodCall = CreateWebApiMethodCall();

            // Creates the modification for this single scan, with the analysis id list holding
            // only -1. The returned id must be positive for the remaining steps to run.
            var modificationId = webApiMethodCall.InvokeResult<int>("modifications", WebApiMethodCall.Put, new
            {
                SessionId = CaroSession.UserToken.Session.SessionId,
                TaskPipelineId = TaskPipelineId,
                ScanIds = new[] { scanId },
                AnalysisIds = new[] { -1 }
            }, true, null, CaroSession.SkipCertificateCheck);

            if (modificationId > 0)
            {
                var list = new List<ModifyActionData>();
                // One action is sent per call: a fresh ModifyActionId, the target URI and entry
                // point, and AnalysisId -1 to match the modification created above.
                var modifyActionData = new ModifyActionData
                {
                    ModifyActionId = Guid.NewGuid(),
                    ActionId = 53,
                    ChangedObjectUri = ObjectUri,
                    AnalysisId = -1,
                    ClaimId = 0,
                    TechnologyId = 2,
                    SystemEntryPointId = SystemEntryPointId,
                    SourceAnalyzer = "welvanix.manuel",
                    ActionParameters = new[]
                    {
                        new ModifyActionParameterData
                        {
                            // Each switch of SetInheritanceOption becomes a boolean parameter that
                            // is true only when that switch was set. All three parameters are
                            // always sent.
                            Name = "AclSetProtectionOnly",
                            Value = SetInheritanceOption.AclSetProtectionOnly.IsPresent
                        },
                        new ModifyActionParameterData
                        {
                            Name = "AclSetInheritanceFromParent",
                            Value = SetInheritanceOption.AclSetInheritanceFromParent.IsPresent
                            
                        },
                        new ModifyActionParameterData
                        {
                            Name = "AclPushInheritanceToChildren",
                            Value = SetInheritanceOption.AclPushToChildren.IsPresent
                        }
                    }
                };

                list.Add(modifyActionData);
                // Attaches the action list to the modification. A false reply aborts before
                // planning.
                var added = webApiMethodCall.InvokeResult<bool>($"modifications/{modificationId}/actions",
                    WebApiMethodCall.Post, new
                    {
                        SessionId = CaroSession.UserToken.Session.SessionId
                    }, true, list.ToArray(), CaroSession.SkipCertificateCheck);
                if (added)
                {
                    // plan modification
                    webApiMethodCall.InvokeResult<Dictionary<Guid, Guid[]>>($"modifications/{modificationId}/plan",
                        WebApiMethodCall.Put, new
                        {
                            SessionId = CaroSession.UserToken.Session.SessionId
                        }, true,
                        null, CaroSession.SkipCertificateCheck);

                    // run the modification
                    var executionId = webApiMethodCall.InvokeResult<Guid>($"modifications/{modificationId}/execution",
                        WebApiMethodCall.Put, new
                        {
                            SessionId = CaroSession.UserToken.Session.SessionId
                        }, true,
                        new ModificationStartData
                        {
                            UserComment = UserComment, StartUtcTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(1))
                        }, CaroSession.SkipCertificateCheck);

                    // Execution was requested with a start time one minute before the current UTC
                    // time. An empty Guid in reply means there is no execution to poll.
                    if (executionId != Guid.Empty)
                    {
                        TaskPipelineExecutionStatusData status = null;
                        // Without waiting, status stays null, and the record written below carries
                        // the execution id but no status.
                        if (WaitForCompletion.IsPresent)
                        {
                            var stopWatch = new System.Diagnostics.Stopwatch();
                            stopWatch.Start();
                            // One status read happens before the loop, so an execution that is
                            // already finished ends the wait with no sleep.
                            status = webApiMethodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                                $"modifications/{modificationId}/execution/{executionId}", WebApiMethodCall.Get,
                                new
                                {
                                    SessionId = CaroSession.UserToken.Session.SessionId
                                }, true, null, CaroSession.SkipCertificateCheck);
                            // Polls while under the time limit and the state is below 2 or status
                            // is still null.
                            while (stopWatch.Elapsed.TotalSeconds < WaitSeconds &&
                                   (status == null || status.ExecutionState < 2))
                            {
                                // The loop pauses one second between polls, and each pass also
                                // makes two requests: the status read and a session refresh.
                                System.Threading.Thread.Sleep(1000);
                                status = webApiMethodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                                    $"modifications/{modificationId}/execution/{executionId}", WebApiMethodCall.Get,
                                    new
                                    {
                                        SessionId = CaroSession.UserToken.Session.SessionId
                                    }, true, null, CaroSession.SkipCertificateCheck);
                                // Refreshing on every pass keeps the session usable during long
                                // waits. CaroSession.UserToken is replaced by the login result
                                // each time.
                                RefreshSession(webApiMethodCall); // no timeout
                            }

                            // State 0 or 1 after the loop means the time limit ran out before
                            // state 2 was reached. In that case an extra record with an empty
                            // execution id is written ahead of the normal one. A null status makes
                            // the comparison false, so nothing extra is written.
                            if (status?.ExecutionState <= 1)
                            {
                                WriteObject(new ModificationData
                                    { ModificationId = modificationId, ModifyExecutionId = Guid.Empty, StatusData = status }
                                );
                            }
                        }

                        // Written whenever an execution id came back, whether or not the command
                        // waited, with whatever status was last read.
                        WriteObject(new ModificationData
                                { ModificationId = modificationId, ModifyExecutionId = executionId, StatusData = status }
                            );
                    }
                    else
                    {
                        throw new Exception($"Wrong Id for the execution status. Therefore status can not be checked.");
                    }
                }
                else
                {
                    throw new Exception($"Can not add add new modification data to modification {modificationId} - URI: '{ObjectUri}'");
                }
            }
            else
            {
                // Reached when the create call returns zero or a negative modification id.
                throw new Exception($"Set inheritance for URI: '{ObjectUri}' not possible. Get no valid 'Modification ID' from CARO Server' ");
            }
            
        }
    }
}
