/*
 * Reads the warning messages recorded for one pipeline task. It can filter by technology id and
 * native code, with StartIndex and Count selecting a page. The session id and all parameter values
 * go with the request, and the TaskObjectMessagesData array comes back as one pipeline object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.tasks;
using welvanix.suite.webApi.data;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Gets the task pipeline information
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroPipelineTaskWarnings")]
    [OutputType(typeof(TaskPipelineExecutionStatusData[]))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetPipelineTaskWarnings : SessionCommand {
        /// <summary>
        ///     get/set pipeline id
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public Guid PipelineId { get; set; }

        /// <summary>
        ///     get/set task id
        /// </summary>
        [Parameter(Mandatory = true, Position = 2, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public string TaskId { get; set; }

        /// <summary>
        ///     Technology id
        /// </summary>
        [Parameter(Mandatory = false, Position = 3, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public int TechnologyId { get; set; }

        /// <summary>
        ///     Native code
        /// </summary>
        [Parameter(Mandatory = false, Position = 4, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public int NativeCode { get; set; }

        /// <summary>
        ///     start index
        /// </summary>
        [Parameter(Mandatory = false, Position = 5, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public int StartIndex { get; set; }

        /// <summary>
        ///     count
        /// </summary>
        [Parameter(Mandatory = false, Position = 6, ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        public int Count { get; set; } = int.MaxValue;

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The only difference from Get-CaroPipelineTaskErrors is the /warnings suffix;
            // pipeline id "p" and task "t1" give pipelines/p/messages/t1/warnings. Optional values
            // left out keep their defaults: StartIndex 0, TechnologyId 0, NativeCode 0, Count
            // 2147483647. PipelineId and TaskId are sent twice, in the path and again in the
            // anonymous object.
            var pipelineInformations = CreateWebApiMethodCall().InvokeResult<TaskObjectMessagesData[]>(
                $"pipelines/{PipelineId}/messages/{TaskId}/warnings",
                "GET",
                new {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                    PipelineId = PipelineId,
                    TaskId = TaskId,
                    StartIndex = StartIndex,
                    Count = Count,
                    TechnologyId = TechnologyId,
                    NativeCode = NativeCode
                },
                true,
                null!,
                CaroSession.SkipCertificateCheck
            );

            // Written without enumeration, so downstream commands get one array object rather than
            // individual messages.
            WriteObject(pipelineInformations);
        }
    }
}
