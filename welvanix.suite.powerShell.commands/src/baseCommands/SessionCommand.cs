using System.Collections.Generic;
using System.Management.Automation;
using welvanix.core.framework.converter;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.data;
using Newtonsoft.Json;

namespace welvanix.suite.powerShell.commands.baseCommands
{
    /// <summary>
    /// Base for cmdlets that need a session from the connect command; the session can be piped in
    /// as the first positional argument.
    /// </summary>
    public class SessionCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public PsCaroSessionData CaroSession { get; set; }

        /// <summary>
        /// Method to create a web api call with the data generated from the connect command.
        /// </summary>
        /// <returns>Create a new web api call with the base URI and the timeout.</returns>
        protected WebApiMethodCall CreateWebApiMethodCall()
        {
            // Uses the base URI and timeout stored in the session, not the NoSessionCommand
            // parameters.
            return new WebApiMethodCall(new List<object>(), CaroSession.BaseUri, CaroSession.Timeout);
        }

        /// <summary>
        /// Converter for the complex PowerShell build in object.
        /// </summary>
        /// <param name="psObject">the powershell datastructures, see for example PSObject </param>
        /// <returns>Common used library instance.</returns>
        protected object ConvertToDynamic(PSObject psObject)
        {
            // Round-trips through JSON with PsObjectJsonConverter, so only properties the
            // converter serializes reach the result.
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(psObject, Formatting.None,
                new PsObjectJsonConverter()));
        }
        protected object ConvertToDynamic(object tObject)
        {
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(tObject, Formatting.None,
                new PsObjectJsonConverter()));
        }
        /// <summary>
        /// Property names must match the target type's JSON names; unmatched properties are
        /// dropped.
        /// </summary>
        protected T ConvertToType<T>(PSObject psObject)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(psObject, Formatting.None,
                new PsObjectJsonConverter()));
        }
        protected T[] ConvertToType<T>(PSObject[] psObject)
        {
            return JsonConvert.DeserializeObject<T[]>(JsonConvert.SerializeObject(psObject, Formatting.None,
                new PsObjectJsonConverter()));
        }

        /// <summary>
        /// Method to refresh the session for infinitive long running operations. 
        /// </summary>
        /// <param name="webApiMethodCall"></param>
        protected void RefreshSession(WebApiMethodCall webApiMethodCall)
        {
            // Replaces the whole user token with the login response, keyed by the current session
            // id.
            CaroSession.UserToken = webApiMethodCall.InvokeResult<UserTokenData>("session/login", WebApiMethodCall.Post, new
            {
                SessionId = CaroSession.UserToken.Session.SessionId
            }, true, null, CaroSession.SkipCertificateCheck);
        }
    }
}
