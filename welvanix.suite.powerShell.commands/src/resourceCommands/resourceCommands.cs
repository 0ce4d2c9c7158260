/*
 * Defines PowerShell cmdlets that read and update scanned resources through a web API. Each one
 * builds a WebApiMethodCall with CreateWebApiMethodCall and sends the session id taken from
 * CaroSession as request data. Commands that return ResourceData arrays derive from
 * ResourcesCommand. Its ProcessResultResources changes those arrays in place before they are
 * written: it can normalize object types and fill in empty ACLs, and by default it keeps only
 * direct ACL entries. Start-CaroScanUpdates starts a scan update and can poll the execution status
 * endpoint until the run ends or a time limit passes.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.powerShell.data;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.suite.webApi.data;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Diagnostics;

namespace welvanix.suite.powerShell.commands.resourceCommands;

//--- Get-AccountAccessibleResources ---

[Cmdlet(VerbsCommon.Get, "AccountAccessibleResources")]
[OutputType(typeof(AccountAccessibleResourceData[]))]
public sealed class GetAccountAccessibleResourcesCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Taken as an untyped PSObject and converted to AccountAccessibleResourcesQueryData inside
   /// ProcessRecord, so the shape of the input is checked only by that conversion.
   /// </summary>
   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public PSObject AccountAccessibleResourcesQuery { get; set; } = new PSObject();

   #endregion

   #region -- Methods - -------------------------------------------------------
   
   /// <summary>
   /// Runs once per pipeline input. It converts the query, POSTs it as the body and writes the
   /// returned array as a single object, because WriteObject without the enumerate flag does not
   /// unroll it.
   /// </summary>
   protected override void ProcessRecord()
   {
      WebApiMethodCall webApi = CreateWebApiMethodCall();
      AccountAccessibleResourcesQueryData data = ConvertToType<AccountAccessibleResourcesQueryData>(AccountAccessibleResourcesQuery);
      AccountAccessibleResourceData[] response = webApi.InvokeResult<AccountAccessibleResourceData[]>("resources/account-accessible",
                                                                                                     "POST",
                                                                                                     new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                                     false,
                                                                                                     data,
                                                                                                     CaroSession.SkipCertificateCheck);
      WriteObject(response);
   }

   #endregion
}

//--- Select-CaroResources ---

[Cmdlet(VerbsCommon.Select, "CaroResources")]
public sealed class SelectResourcesCommand : ResourcesCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Goes into the route, not the body.
   /// </summary>
   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int ScanId { get; set; }

   [Parameter(Mandatory = true)]
   public PSObject Query { get; set; }

   /// <summary>
   /// Sorting and Paging are optional, but StorageQuery still passes them to ConvertToType when
   /// they are null.
   /// </summary>
   [Parameter(Mandatory = false)]
   public PSObject Sorting { get; set; }

   [Parameter(Mandatory = false)]
   public PSObject Paging { get; set; }

   #endregion

   #region -- Properties - ----------------------------------------------------

   /// <summary>
   /// Builds a new StorageQueryData on every read by converting all three PSObject parameters.
   /// ProcessRecord reads it once per record and uses it as the request body.
   /// </summary>
   private StorageQueryData StorageQuery
   {
      get
      {
         return new StorageQueryData()
         {
            Sorting = ConvertToType<SortQueryResultData>(Sorting),
            Paging = ConvertToType<QueryResultPagingData>(Paging),
            Query = ConvertToType<QueryData>(Query)
         };
      }
   }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // The scan id is formatted into the path; for example, ScanId 7 gives
      // resources/scans/7/query.
      ResourceData[] resources = CreateWebApiMethodCall().InvokeResult<ResourceData[]>(string.Format("resources/scans/{0}/query", ScanId),
                                                                                       "POST",
                                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                       true,
                                                                                       StorageQuery,
                                                                                       CaroSession.SkipCertificateCheck);
      // Applies the base class ACE filtering and type unification before the array reaches the
      // pipeline.
      WriteObject(ProcessResultResources(resources));
   }

   #endregion
}

//--- ResourcesCommand ---

public abstract class ResourcesCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Off by default, so results keep only ACEs whose Purpose is DirectAccessControlListEntry.
   /// Setting it keeps every ACE.
   /// </summary>
   [Parameter(Mandatory = false)]
   public SwitchParameter IncludeAllAcePurposes { get; set; } = new SwitchParameter(false);

   /// <summary>
   /// When set, object types that match either of the two checked flags are replaced by fixed
   /// values, and a missing Acl or Aces is filled with an empty one.
   /// </summary>
   [Parameter(Mandatory = false)]
   public SwitchParameter Unify { get; set; } = new SwitchParameter(false);

   #endregion

   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// Changes the given ResourceData objects in place and returns the same array reference rather
   /// than a copy.
   /// </summary>
   protected ResourceData[] ProcessResultResources(ResourceData[] resources)
   {
      // Covers four cases. With neither switch, only the ACE filter runs. Unify alone unifies and
      // then filters. Both switches unify without filtering. IncludeAllAcePurposes alone skips the
      // loop and returns the input untouched.
      if(!IncludeAllAcePurposes || Unify)
      {
         foreach(ResourceData resource in resources)
         {
            if(Unify)
            {
               // The first check wins, so a type matching both flags gets the first replacement
               // value. Types matching neither flag keep their value.
               if(ObjectTypes.IsTypeOf(resource.ObjectType, 0x40000000))
               {
                  resource.ObjectType = 0x40000020;

               }
               else if(ObjectTypes.IsTypeOf(resource.ObjectType, 0x20000000))
               {
                  resource.ObjectType = 0x20000080;
               }

               // After these two lines a unified resource always has an Acl object with an Aces
               // array, possibly empty, instead of nulls.
               resource.Acl ??= new AccessControlListData();
               resource.Acl.Aces ??= new AccessControlListEntryData[0];
            }
            if(!IncludeAllAcePurposes)
            {
               // The null-conditional chain yields null when Acl or Aces is missing, and null > 0
               // is false. Such resources are skipped rather than throwing, and empty arrays are
               // left as they are.
               if(resource.Acl?.Aces?.Length > 0)
               {
                  // Replaces the array with a new filtered one. For example, three ACEs of which
                  // one is direct leave a one-element array.
                  resource.Acl.Aces = resource.Acl.Aces.Where(ace => ace.Purpose == AccessControlListEntryPurpose.DirectAccessControlListEntry).ToArray(); 
               }
            }
         }
      }
      return resources;
   }

   #endregion
}


//--- Start-CaroScanUpdates ---

[Cmdlet(VerbsLifecycle.Start, "CaroScanUpdates")]
public sealed class StartScanUpdatesCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Not mandatory, so when it is omitted the default 0 is formatted into the route.
   /// </summary>
   [Parameter(Mandatory = false, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int ScanId { get; set; }

   [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
   public bool WaitUntilFinished { get; set; } = true;

   /// <summary>
   /// Upper bound for polling, in seconds, measured from just after the update call. With zero or
   /// less, only the first status read happens and the loop never runs.
   /// </summary>
   [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
   public int MaxWaitSeconds { get; set; } = 900;

   #endregion

   #region -- Methods - -------------------------------------------------------

   /// <summary>
   /// Writes the execution id returned by the update call. When waiting, it writes Guid.Empty
   /// instead unless the execution reached Succeeded within the time limit.
   /// </summary>
   protected override void ProcessRecord()
   {
      WebApiMethodCall webApi = CreateWebApiMethodCall();
      // A PUT with no body starts the update and returns the id used by the tools/execution status
      // route below.
      Guid executionId = webApi.InvokeResult<Guid>(string.Format("resources/scans/{0}/update", ScanId),
                                                     "PUT",
                                                     new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                     true,
                                                     null,
                                                     CaroSession.SkipCertificateCheck);
      if(WaitUntilFinished)
      {
         // The stopwatch starts only after the update request, so MaxWaitSeconds limits the
         // polling and not the start call.
         Stopwatch watch = new Stopwatch();
         watch.Start();
         // Status is read once before the loop, so an execution that has already finished needs no
         // sleep.
         TaskPipelineExecutionStatusData status = webApi.InvokeResult<TaskPipelineExecutionStatusData>(string.Format("tools/execution/{0}", executionId),
                                                                                                       "GET",
                                                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                                       false,
                                                                                                       null,
                                                                                                       CaroSession.SkipCertificateCheck);
         // The loop ends on Succeeded, on Failed or on timeout. A null status compares unequal to
         // both states, so polling goes on until time runs out.
         while(watch.Elapsed.TotalSeconds < MaxWaitSeconds && 
               status?.ExecutionState != ExecutionStates.Succeeded && 
               status?.ExecutionState != ExecutionStates.Failed)
         {
            // Waits 250 ms between polls; with the default 900 seconds that is at most about 3600
            // status requests.
            Thread.Sleep(250);
            status = webApi.InvokeResult<TaskPipelineExecutionStatusData>(string.Format("tools/execution/{0}", executionId),
                                                                          "GET",
                                                                          new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                          false,
                                                                          null,
                                                                          CaroSession.SkipCertificateCheck);
            // Runs after every status poll with the same WebApiMethodCall, so a long wait issues
            // one refresh per cycle.
            RefreshSession(webApi);
         }

         // Failed, still running at timeout and a null status all become Guid.Empty. The output
         // alone therefore tells success apart from every other outcome.
         if(status == null || 
            status.ExecutionState != ExecutionStates.Succeeded)
         {
            executionId = Guid.Empty;
         }
      }
      WriteObject(executionId);
   }

   #endregion
}

//--- Add-CaroModifiedResourceReferences ---

[Cmdlet(VerbsCommon.Add, "CaroModifiedResourceReferences")]
public sealed class AddModifiedResourceReferencesCommand : SessionCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// Defaults to an empty array. An explicit null is caught at the start of ProcessRecord.
   /// </summary>
   [Parameter(Mandatory = false, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public PSObject[] ResourceReferences { get; set; } = new PSObject[0];

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // Null input writes nothing and sends nothing, while an empty array still sends a request
      // with an empty body.
      if(ResourceReferences == null)
      {
         return;
      }

      WebApiMethodCall webApi = CreateWebApiMethodCall();
      ResourceReferenceData[] data = ConvertToType<ResourceReferenceData>(ResourceReferences);
      // Writes the boolean the server returns for the PUT.
      WriteObject(webApi.InvokeResult<bool>("resources/scans/modified",
                                               "PUT",
                                               new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                               true,
                                               data,
                                               CaroSession.SkipCertificateCheck));
   }

   #endregion
}

//--- Get-CaroResource ---

[Cmdlet(VerbsCommon.Get, "CaroResource")]
public sealed class GetResourceCommand : ResourcesCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int ScanId { get; set; }

   [Parameter(Mandatory = true, Position = 2, ValueFromPipelineByPropertyName = true)]
   public int ResourceId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // The body is a one-element id array and the reply is still a ResourceData array. It is
      // processed and written as one object.
      ResourceData[] resources = CreateWebApiMethodCall().InvokeResult<ResourceData[]>(string.Format("resources/scans/{0}", ScanId),
                                                                                       "POST",
                                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                       true,
                                                                                       new int[] { ResourceId },
                                                                                       CaroSession.SkipCertificateCheck);
      WriteObject(ProcessResultResources(resources));
   }

   #endregion
}

//--- Get-CaroChildrenResources ---

[Cmdlet(VerbsCommon.Get, "CaroChildrenResources")]
[OutputType(typeof(ResourceData[]))]
public sealed class GetChildrenResources : ResourcesCommand
{
   #region -- Parameters - ----------------------------------------------------

   [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int ScanId { get; set; }

   [Parameter(Mandatory = true, Position = 2, ValueFromPipelineByPropertyName = true)]
   public int ParentId { get; set; }

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // Both ids go into the route of a GET with no body; for example, ScanId 3 and ParentId 12
      // give resources/scans/3/child-resources/12.
      ResourceData[] resources = CreateWebApiMethodCall().InvokeResult<ResourceData[]>(string.Format("resources/scans/{0}/child-resources/{1}", ScanId, ParentId),
                                                                                       "GET",
                                                                                       new UserRequestData<Guid>(CaroSession.UserToken.Session.SessionId),
                                                                                       true,
                                                                                       null,
                                                                                       CaroSession.SkipCertificateCheck);
      WriteObject(ProcessResultResources(resources));
   }

   #endregion
}

//--- Get-CaroCurrentRootResources ---

[Cmdlet(VerbsCommon.Get, "CaroCurrentRootResources")]
public sealed class GetCurrentRootResourcesCommand : ResourcesCommand
{
   #region -- Parameters - ----------------------------------------------------

   /// <summary>
   /// The default -1, and any value of 0 or less, turns off the technology filter.
   /// </summary>
   [Parameter(Mandatory = false, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
   public int TechnologyId { get; set; } = -1;

   #endregion

   #region -- Methods - -------------------------------------------------------

   protected override void ProcessRecord()
   {
      // Request data here is an anonymous object holding the session id and a fixed far-future
      // Time, not UserRequestData.
      ResourceData[] resources = CreateWebApiMethodCall().InvokeResult<ResourceData[]>("resources/root-resources",
                                                                                       "GET",
                                                                                       new { SessionId = CaroSession.UserToken.Session.SessionId, Time = new DateTime(9999, 12, 31, 23, 59, 59) },
                                                                                       true,
                                                                                       null,
                                                                                       CaroSession.SkipCertificateCheck);

      // The filter runs on the client after the full list arrives. For example, TechnologyId 5
      // keeps only resources whose TechnologyId is 5, while 0 or -1 keeps them all.
      WriteObject(ProcessResultResources(resources.Where(r => TechnologyId <= 0 || r.TechnologyId == TechnologyId).ToArray()));
   }

    #endregion
}
