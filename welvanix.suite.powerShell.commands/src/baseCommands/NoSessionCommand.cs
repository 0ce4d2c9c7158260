using System.Collections.Generic;
using System.Management.Automation;
using welvanix.core.framework.services.communication;

namespace welvanix.suite.powerShell.commands.baseCommands
{
    /// <summary>
    /// Base for cmdlets that connect before a session exists; the timeout defaults to 900000, which
    /// is 15 minutes if read as milliseconds.
    /// </summary>
    public class NoSessionCommand : Cmdlet
    {
        [Parameter(Mandatory = false)] public string HostName { get; set; } = "localhost";

        [Parameter(Mandatory = false)] public int Port { get; set; } = 443;

        [Parameter(Mandatory = false)] public SwitchParameter NoSsl { get; set; } = false;

        [Parameter(Mandatory = false)] public int Timeout { get; set; } = 900000;

        [Parameter(Mandatory = false)] public SwitchParameter SkipCertificateCheck { get; set; }

        /// <summary>
        /// Method for returning the Base-Uri.
        /// </summary>
        /// <returns>Base-URI</returns>
        protected string GetBaseUri()
        {
            return $"http{(!NoSsl.IsPresent ? "s" : "")}://{HostName}:{Port}/api/v1";
        }

        /// <summary>
        /// Method for create a web api call with the current base URI an the default timeout.
        /// </summary>
        /// <returns>WebApiMethodCall</returns>
        protected WebApiMethodCall CreateWebApiCall()
        {
            return new WebApiMethodCall(new List<object>(), GetBaseUri(), Timeout);
        }
    }
}
