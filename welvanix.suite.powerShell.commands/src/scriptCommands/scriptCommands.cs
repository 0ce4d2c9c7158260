/*
 * Provides PowerShell cmdlets that upload, read, list, delete and schedule scripts through a web
 * API. Each one calls through CreateWebApiMethodCall and sends the session id from CaroSession.
 * Add-CaroScript reads the script text from a local file and sends it with its id and type.
 * Add-CaroScheduledScriptExecution wraps a script id, credential and host in a
 * ScheduledScriptExecutionData with a UTC schedule, sends it, and writes the id it generated
 * locally. The remaining commands fetch a script, its execution results or all script ids, or
 * delete a script by id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.powerShell.data;
using System.Management.Automation;
using welvanix.core.framework.data.scripting;
using welvanix.suite.webApi.data;
namespace welvanix.suite.powerShell.commands.scriptCommands;

//--- Add-CaroScheduledScriptExecution ---

[Cmdlet(VerbsCommon.Add, "CaroScheduledScriptExecution")]
[OutputType(typeof(void))]
public class AddScheduledScriptExecutionCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true)]
   public string ScriptId { get; set; }

   [Parameter(Mandatory = true)]
   public int CredentialId { get; set; }

   [Parameter(Mandatory = false)]
   public int LoginType { get; set; } = 2;

   /// <summary>
   /// When omitted, the local machine name from Environment.MachineName is used.
   /// </summary>
   [Parameter(Mandatory = false)]
   public string Host { get; set; }

   /// <summary>
   /// Defaults to the local time when the cmdlet object is created. ProcessRecord converts it to
   /// UTC: ToUniversalTime treats a Local or Unspecified value as local time and leaves a Utc value
   /// unchanged.
   /// </summary>
   [Parameter(Mandatory = false)]
   public DateTime ScheduledTime { get; set; } = DateTime.Now;

   [Parameter(Mandatory = false)]
   public int SiteId { get; set; }

   [Parameter(Mandatory = false)]
   public bool DeleteScriptAfterExecution { get; set; }

   /// <summary>
   /// An explicit null is replaced by an empty dictionary in ProcessRecord, so the execution data
   /// never carries a null environment.
   /// </summary>
   [Parameter(Mandatory = false)]
   public Dictionary<string, object> ScriptExecutionEnvironment { get; set; } = new Dictionary<string, object>();

   /// <summary>
   /// A supplied schedule is changed in place: its StartUtcTime is overwritten with ScheduledTime,
   /// whatever start it held before.
   /// </summary>
   [Parameter(Mandatory = false)]
   public TaskScheduleData Schedule { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // The UTC conversion must come first, because both branches below copy ScheduledTime into
      // StartUtcTime.
      ScheduledTime = ScheduledTime.ToUniversalTime();
      if(Schedule != null)
      {
         Schedule.StartUtcTime = ScheduledTime;
      }
      else
      {
         // Without a schedule, a one-off one is built with a new id, the UTC start time and
         // frequency Never.
         Schedule = new TaskScheduleData()
         {
            Id = Guid.NewGuid(),
            StartUtcTime = ScheduledTime,
            ScheduleFrequency = TaskScheduleFrequencies.Never
         };
      }
      ScriptExecutionData execution = new ScriptExecutionData()
      {
         ScriptId = ScriptId,
         CredentialId = CredentialId,
         LoginType = LoginType,
         Host = Host ?? Environment.MachineName,
         ScriptExecutionEnvironment = ScriptExecutionEnvironment ?? new Dictionary<string, object>()
      };
      // Its Id is generated on the client, not returned by the server, and is the value written to
      // the output.
      ScheduledScriptExecutionData scheduled = new ScheduledScriptExecutionData()
      {
         Id = Guid.NewGuid(),
         ScriptExecution = execution,
         DeleteScriptAfterExecution = DeleteScriptAfterExecution,
         Schedule = Schedule,
         SiteId = SiteId
      };

      // Uses Invoke rather than InvokeResult, so any server reply is discarded.
      CreateWebApiMethodCall().Invoke("scripts/scheduled-execution",
                                      "PUT",
                                      new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                      true,
                                      scheduled,
                                      CaroSession.SkipCertificateCheck);

      // Writes the locally generated id so that later commands can refer to this scheduled
      // execution.
      WriteObject(scheduled.Id);
   }

   #endregion
}

//--- Add-CaroScript ---

[Cmdlet(VerbsCommon.Add, "CaroScript")]
[OutputType(typeof(void))]
public class AddScriptCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public string ScriptId { get; set; }

   [Parameter(Mandatory = true, Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int Type { get; set; }

   [Parameter(Mandatory = true, Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public string Path { get; set; }

   /// <summary>
   /// Passed on as given, even when null; unlike the scheduling cmdlet, no empty dictionary is
   /// substituted.
   /// </summary>
   [Parameter(Mandatory = false, Position = 4, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public Dictionary<string, object> InitialExecutionEnvironment { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // The whole file is read into ScriptText while the body is built, before the PUT. If
      // File.ReadAllText throws, for example because the file is missing, no request is sent.
      // GetUnresolvedProviderPathFromPSPath resolves relative paths against the current PowerShell
      // location and does not expand wildcards.
      CreateWebApiMethodCall().Invoke("scripts/script",
                                      "PUT",
                                      new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                      true,
                                      new ScriptData()
                                      {
                                         Id = ScriptId,
                                         Type = Type,
                                         InitialScriptExecutionEnvironment = InitialExecutionEnvironment,
                                         ScriptText = File.ReadAllText(GetUnresolvedProviderPathFromPSPath(Path))
                                      },
                                      CaroSession.SkipCertificateCheck);
   }

   #endregion
}

//--- Get-CaroScriptExecutionResults ---

[Cmdlet(VerbsCommon.Get, "CaroScriptExecutionResults")]
[OutputType(typeof(ScriptExecutionResultData[]))]
public class GetScriptExecutionResultsCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Count and FirstIndex are sent with the request; their defaults return the full result list.
   /// </summary>
   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public string ScriptId { get; set; }

   [Parameter(Mandatory = false, Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int Count { get; set; } = int.MaxValue;

   [Parameter(Mandatory = false, Position = 3, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int FirstIndex { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // ScriptId is joined into the route as it is. FirstIndex and Count go in the anonymous
      // request object, next to a SessionId member named after the property expression.
      ScriptExecutionResultData[] results = CreateWebApiMethodCall().InvokeResult<ScriptExecutionResultData[]>("scripts/script/" + ScriptId + "/results",
                                                                                                               "GET",
                                                                                                               new { CaroSession.UserToken.Session.SessionId, FirstIndex, Count },
                                                                                                               true,
                                                                                                               null,
                                                                                                               CaroSession.SkipCertificateCheck);
      // The array is written as one pipeline object, not enumerated.
      WriteObject(results); 
   }

   #endregion
}

//--- Remove-CaroScript ---

[Cmdlet(VerbsCommon.Remove, "CaroScript")]
[OutputType(typeof(void))]
public class RemoveScriptCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public string ScriptId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // A DELETE with no body; nothing is written to the pipeline.
      CreateWebApiMethodCall().Invoke("scripts/script/" + ScriptId,
                                      "DELETE",
                                      new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                      true,
                                      null,
                                      CaroSession.SkipCertificateCheck);
   }

   #endregion
}

//--- Get-CaroScript ---

[Cmdlet(VerbsCommon.Get, "CaroScript")]
[OutputType(typeof(ScriptData))]
public class GetScriptCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public string ScriptId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // Sends a GET for the single script whose id is joined into the route, and writes the
      // ScriptData reply.
      ScriptData response = CreateWebApiMethodCall().InvokeResult<ScriptData>("scripts/script/" + ScriptId,
                                                                              "GET",
                                                                              new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                              true,
                                                                              null,
                                                                              CaroSession.SkipCertificateCheck);
      WriteObject(response);
   }

   #endregion
}

//--- Get-CaroScriptIds ---

[Cmdlet(VerbsCommon.Get, "CaroScriptIds")]
[OutputType(typeof(string[]))]
public class GetScriptIdsCommand : SessionCommand
{
   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // Takes no parameters; it returns every script id the server lists and writes them as one
      // string array.
      string[] response = CreateWebApiMethodCall().InvokeResult<string[]>("scripts/script-ids",
                                                                          "GET",
                                                                          new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                          true,
                                                                          null,
                                                                          CaroSession.SkipCertificateCheck);
      WriteObject(response);
   }

   #endregion
}
