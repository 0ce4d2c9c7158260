/*
 * Reads the error messages recorded for one task of a pipeline. It can filter by technology id and
 * native code and page through StartIndex and Count. All values are sent along with the session
 * id, and the returned TaskObjectMessagesData array is written as one pipeline object.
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
    [Cmdlet(VerbsCommon.Get, "CaroPipelineTaskErrors")]
    [OutputType(typeof(TaskPipelineExecutionStatusData[]))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetPipelineTaskErrors : SessionCommand {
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
            // PipelineId and TaskId appear both in the path and in the anonymous object; TaskId
            // "t1" gives pipelines/<pipeline guid>/messages/t1/errors, with the raw string put
            // into the path. Omitted optional values keep their defaults: StartIndex 0,
            // TechnologyId 0, NativeCode 0 and Count int.MaxValue (2147483647). By default the
            // call therefore asks from index 0 for up to the largest int count.
            var pipelineInformations = CreateWebApiMethodCall().InvokeResult<TaskObjectMessagesData[]>(
                $"pipelines/{PipelineId}/messages/{TaskId}/errors",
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

            // Not enumerated: a caller piping this output receives the array as a single item and
            // must unroll it.
            WriteObject(pipelineInformations);
        }
    }
}
