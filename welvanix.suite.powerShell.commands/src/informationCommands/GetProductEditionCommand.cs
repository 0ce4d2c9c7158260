/*
 * Returns the product edition as a plain int from information/product-edition, without a session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using welvanix.core.framework.data.userManagement;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.informationCommands {
    /// <summary>
    ///     Gets product edition
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroProductEdition")]
    [OutputType(typeof(int))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]

    // ReSharper disable once UnusedType.Global
    public class GetProductEditionCommand : NoSessionCommand {
        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // Deserialized directly as int, so callers get a number and not a name. The
            // certificate-check argument is fixed to false.
            var result = CreateWebApiCall().InvokeResult<int>("information/product-edition", "GET", new { }, true, null!, false);
            WriteObject(result);
        }
    }
}
