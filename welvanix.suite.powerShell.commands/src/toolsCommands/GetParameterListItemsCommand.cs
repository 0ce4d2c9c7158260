/*
 * Retrieves the selectable list items for one tool parameter through a POST to
 * tools/parameters/list-items.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.core.data;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands {
    /// <summary>
    ///     Gets the list items of a parameter
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroParameterListItems")]
    [OutputType(typeof(System.Guid))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class GetParameterListItemsCommand : SessionCommand {
        /// <summary>
        ///     get/set parameter list to retrieve
        /// </summary>
        [Parameter(Mandatory = true)]
        public string ParameterId { get; set; }

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // ParameterId goes in the fifth argument, the slot other calls here use for login data
            // or tool configuration, and the session id goes in the anonymous object.
            // Get-CaroFilteredParameterListItems puts ParameterId in the anonymous object instead.
            var listData = CreateWebApiMethodCall().InvokeResult<ListItemData[]>(
                "tools/parameters/list-items",
                "POST",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                ParameterId,
                CaroSession.SkipCertificateCheck
            );

            // The whole ListItemData array is written as one pipeline object, not enumerated.
            WriteObject(listData);
        }
    }
}
