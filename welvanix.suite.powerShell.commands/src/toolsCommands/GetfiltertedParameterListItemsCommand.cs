/*
 * Gets the list items of a tool parameter, narrowed by an optional tool configuration, through a
 * POST to tools/parameters/filtered-list-items, and writes the resulting array as one object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.services.communication;
using welvanix.suite.core.data;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Gets the filtered list items of a parameter
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroFilteredParameterListItems")]
    [OutputType(typeof(System.Guid))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetfiltertedParameterListItemsCommand : SessionCommand {
        /// <summary>
        ///     get/set parameter list to retrieve
        /// </summary>
        [Parameter(Mandatory = true)]
        public string ParameterId { get; set; }

        /// <summary>
        ///     get/set tool start configuration
        /// </summary>
        [Parameter(Mandatory = false)]
        public PSObject ToolConfiguration { get; set; }

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            var webApiMethodCall = CreateWebApiMethodCall();

            // ParameterId rides in the anonymous object next to the session id, and
            // ToolConfiguration, converted by ConvertToDynamic, fills the fifth argument. When the
            // parameter is omitted, ConvertToDynamic receives null.
            ListItemData[] listData = webApiMethodCall.InvokeResult<ListItemData[]>(
                "tools/parameters/filtered-list-items",
                "POST",
                new { SessionId = CaroSession.UserToken.Session.SessionId, ParameterId = ParameterId },
                true,
                ConvertToDynamic(ToolConfiguration),
                CaroSession.SkipCertificateCheck
            );

            // Not enumerated, so the array reaches the pipeline as a single item.
            WriteObject(listData);
        }
    }
}
