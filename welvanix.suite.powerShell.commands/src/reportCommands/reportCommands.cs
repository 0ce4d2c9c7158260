/*
 * Cmdlets that list, delete, read and create reports through the web API. Each cmdlet calls
 * CreateWebApiMethodCall from SessionCommand and sends one request with a route, an HTTP verb and
 * request data built from the session id in CaroSession. It also passes a flag, an optional body
 * and the certificate-check setting, then writes what comes back. New-CaroReport assembles a
 * ReportConfigurationData from its parameters and posts it. With -WaitUntilFinished it then polls
 * the report's status route until the state is Succeeded or Failed or MaxWaitSeconds runs out.
 * Only one success state is accepted.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.powerShell.data;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.report.data;
using System.Net.Http;
using System.Resources;
using System.Globalization;
using System.Management.Automation;
using System.Threading;
using System.Diagnostics;

namespace welvanix.suite.powerShell.commands.reportCommands;

//--- Get-CaroReports ---

[Cmdlet(VerbsCommon.Get, "CaroReports")]
public class GetCaroReportsCommand : SessionCommand
{
   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// Sends one GET to the reports route with no body, passing true as the fourth argument as the
   /// delete call does.
   /// </summary>
   protected override void ProcessRecord()
   {
      // The response is deserialised as plain object, so its shape is whatever the server returns.
      object response = CreateWebApiMethodCall().InvokeResult<object>("reports",
                                                                       "GET",
                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                       true,
                                                                       null,
                                                                       CaroSession.SkipCertificateCheck);
      // The value is written as a single pipeline object, so an array reply is not enumerated
      // here.
      WriteObject(response);
   }

   #endregion
}

//--- Remove-CaroReport ---

[Cmdlet(VerbsCommon.Remove, "CaroReport")]
[OutputType(typeof(bool))]
public class RemoveCaroReportCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// PowerShell matches parameter names case-insensitively, so piped objects with a ReportId
   /// property still bind to this lowercase name.
   /// </summary>
   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public Guid reportId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// ProcessRecord runs once per bound input, so piping several ids sends one DELETE per id, in
   /// order.
   /// </summary>
   protected override void ProcessRecord()
   {
      // The server's boolean reply is written unchanged; the cmdlet raises no error of its own
      // when it is false.
      bool response = CreateWebApiMethodCall().InvokeResult<bool>(string.Format("reports/{0}", reportId),
                                                                  "DELETE",
                                                                  new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                  true,
                                                                  null,
                                                                  CaroSession.SkipCertificateCheck);
      WriteObject(response);
   }

   #endregion
}

//--- Get-CaroReportFiles ---

[Cmdlet(VerbsCommon.Get, "CaroReportFiles")]
[OutputType(typeof(Dictionary<string, byte[]>))]
public sealed class GetReportFiles : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// PowerShell converts bound input to Guid before ProcessRecord runs, so a string that is not a
   /// valid Guid fails at binding and sends no request.
   /// </summary>
   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public Guid ReportId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// Unlike the list and delete calls, this passes false as the fourth argument.
   /// </summary>
   protected override void ProcessRecord()
   {
      // The report id goes both in the route and in the request data. The result maps names to
      // file contents.
      Dictionary<string, byte[]> response = CreateWebApiMethodCall().InvokeResult<Dictionary<string, byte[]>>(string.Format("reports/{0}/files", ReportId),
                                                                                                               "GET",
                                                                                                               new UserRequestData<Guid, Guid>(CaroSession.UserToken.Session.SessionId, ReportId),
                                                                                                               false,
                                                                                                               null,
                                                                                                               CaroSession.SkipCertificateCheck);
      // The whole dictionary goes out as one object, not as separate entries.
      WriteObject(response);
   }
   #endregion
}

//--- Get-CaroReportInformation ---

[Cmdlet(VerbsCommon.Get, "CaroReportInformation")]
public sealed class GetReportInformationCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public Guid ReportId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // The request data shape and the fourth argument match the files call; only the route suffix
      // and the result type differ.
      ReportInformationData response = CreateWebApiMethodCall().InvokeResult<ReportInformationData>(string.Format("reports/{0}/information", ReportId),
                                                                                                    "GET",
                                                                                                    new UserRequestData<Guid, Guid>(CaroSession.UserToken.Session.SessionId, ReportId),
                                                                                                    false,
                                                                                                    null,
                                                                                                    CaroSession.SkipCertificateCheck);
      WriteObject(response);
   }
   #endregion
}

//--- New-CaroReport ---

[Cmdlet(VerbsCommon.New, "CaroReport")]
[OutputType(typeof(Guid))]
public sealed class NewReportCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipelineByPropertyName = true)]
   public string ReportType { get; set; }

   [Parameter(Mandatory = true, Position = 2, ValueFromPipelineByPropertyName = true)]
   public string Title { get; set; }

   [Parameter(Mandatory = true, Position = 3, ValueFromPipelineByPropertyName = true)]
   public string ResultFileName { get; set; }

   /// <summary>
   /// The format string is sent as given, with no check on the client.
   /// </summary>
   [Parameter(Mandatory = false, Position = 4, ValueFromPipelineByPropertyName = true)]
   public string ReportFormat { get; set; } = "docx";

   [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
   public SwitchParameter ConvertToPdf { get; set; } = false;

   /// <summary>
   /// The default is read when the cmdlet object is created, so it follows the culture of the
   /// running session.
   /// </summary>
   [Parameter(Mandatory = false, Position = 5, ValueFromPipelineByPropertyName = true)]
   public string CultureName { get; set; } = CultureInfo.CurrentCulture.Name;

   /// <summary>
   /// Whatever id ends up here must be known to FindSystemTimeZoneById, or ProcessRecord throws
   /// before any request is sent.
   /// </summary>
   [Parameter(Mandatory = false, Position = 6, ValueFromPipelineByPropertyName = true)]
   public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;

   [Parameter(Mandatory = false, Position = 7, ValueFromPipelineByPropertyName = true)]
   public PSObject[] Properties { get; set; } = new PSObject[0];

   /// <summary>
   /// An explicit null sets the matching configuration field to null instead of the converted
   /// array.
   /// </summary>
   [Parameter(Mandatory = false, Position = 8, ValueFromPipelineByPropertyName = true)]
   public PSObject[] ResourceReferences { get; set; } = new PSObject[0];

   [Parameter(Mandatory = false, Position = 9, ValueFromPipelineByPropertyName = true)]
   public PSObject[] AccountReferences { get; set; } = new PSObject[0];

   [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
   public SwitchParameter WaitUntilFinished { get; set; } = false;

   /// <summary>
   /// The limit is checked only before each poll. A request already in flight can push the total
   /// wait past it.
   /// </summary>
   [Parameter(Mandatory = false, Position = 10, ValueFromPipelineByPropertyName = true)]
   public int MaxWaitSeconds { get; set; } = 900;

   #endregion

   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// The steps run in a fixed order: resolve the time zone, convert the PSObject arrays, post the
   /// configuration, optionally poll, then write the id.
   /// </summary>
   protected override void ProcessRecord()
   {
      // One WebApiMethodCall instance serves the POST and every later status request.
      WebApiMethodCall webApi = CreateWebApiMethodCall();
      // FindSystemTimeZoneById throws for an unknown id instead of returning null, so the fallback
      // to the local zone is never used.
      TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId) ?? TimeZoneInfo.Local;
      // Each PSObject array is converted into its typed data array on the client, before the
      // configuration is built.
      PropertyData[] parameters = ConvertToType<PropertyData>(Properties);
      AccountReferenceData[] accounts = ConvertToType<AccountReferenceData>(AccountReferences);
      ResourceReferenceData[] resources = ConvertToType<ResourceReferenceData>(ResourceReferences);
      // The offset is the zone's base offset without daylight saving; for example a zone at UTC+1
      // gives 60 even in summer.
      ReportConfigurationData data = new ReportConfigurationData()
      {
         AuthorUserId = CaroSession.UserToken.UserInformation.Id,
         CultureName = CultureName,
         ConvertToPdf = ConvertToPdf.IsPresent,
         ReportFormat = ReportFormat,
         ReportType = ReportType,
         Properties = parameters,
         TimeZoneId = tz.Id,
         TimeZoneOffsetMinutes = Convert.ToInt32(tz.BaseUtcOffset.TotalMinutes),
         MainResultFileName = ResultFileName,
         Title = Title,
         AccountReferences = AccountReferences == null ? null : accounts,
         ResourceReferences = ResourceReferences == null ? null : resources
      };

      // An empty schedule object goes with the configuration; the call returns the new report's
      // id.
      Guid reportId = webApi.InvokeResult<Guid>("reports",
                                                "POST",
                                                new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                false,
                                                new ReportTaskConfigurationData()
                                                {
                                                   ReportConfiguration = data,
                                                   TaskSchedule = new TaskScheduleData()
                                                },
                                                CaroSession.SkipCertificateCheck);

      // Waiting is off by default here, unlike Start-CaroScanUpdates, so the id is returned at
      // once unless the switch is given.
      if(WaitUntilFinished.IsPresent)
      {
         // The clock starts only after the POST returns, so the time spent creating the report
         // does not count toward MaxWaitSeconds.
         Stopwatch watch = new Stopwatch();
         watch.Start();
         // This first status read runs even when MaxWaitSeconds is zero or negative. If it already
         // reports Succeeded, the id is kept.
         TaskPipelineExecutionStatusData status = webApi.InvokeResult<TaskPipelineExecutionStatusData>(string.Format("reports/{0}/status", reportId),
                                                                                                       "GET",
                                                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                                       false,
                                                                                                       null,
                                                                                                       CaroSession.SkipCertificateCheck);
         // Same 250 ms polling and MaxWaitSeconds cap as the scan update, but the session is not
         // refreshed between polls.
         while(watch.Elapsed.TotalSeconds < MaxWaitSeconds &&
               status?.ExecutionState != ExecutionStates.Succeeded &&
               status?.ExecutionState != ExecutionStates.Failed)
         {
            // Each iteration costs 250 ms plus one round trip, so the default 900 s allows fewer
            // than 3600 polls in practice.
            Thread.Sleep(250);
            // Every poll sends the same route and session id. A null reply leaves the loop running
            // until the time limit.
            status = webApi.InvokeResult<TaskPipelineExecutionStatusData>(string.Format("reports/{0}/status", reportId),
                                                                          "GET",
                                                                          new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                          false,
                                                                          null,
                                                                          CaroSession.SkipCertificateCheck);
         }

         // Any end other than Finished within the time limit turns the output into Guid.Empty,
         // even though the report may still finish later on the server.
         if(status == null ||
            status.ExecutionState != ExecutionStates.Succeeded)
         {
            // For example, with MaxWaitSeconds 1 and a report that needs five seconds, the loop
            // ends with a non-Succeeded state and Guid.Empty is written. A Failed state gives the
            // same result.
            reportId = Guid.Empty;
         }
      }
      // One Guid is written per input record. Without the switch, it is the id the server
      // assigned.
      WriteObject(reportId);
   }

   #endregion
}
