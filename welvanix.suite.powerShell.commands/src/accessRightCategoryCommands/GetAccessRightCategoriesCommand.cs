/*
 * Lists the access-right categories the server returns for the given session and emits them to the
 * pipeline one at a time.
 */
using System.Management.Automation;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data;

namespace welvanix.suite.powerShell.commands.accessRightCategoryCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAccessRightCategories")]
    public sealed class GetAccessRightCategoriesCommand : SessionCommand
    {
        /// <summary>
        /// Method to do the action for GetAccessRightCategoriesCommand
        /// </summary>
        protected override void ProcessRecord()
        {
            // A GET on access-right-categories returns the whole array. The session id identifies
            // the caller, and the session's certificate-check setting is passed through.
            var categories = CreateWebApiMethodCall()
            .InvokeResult<AccessRightCategoryData[]>("access-right-categories", WebApiMethodCall.Get, new
            {
                SessionId = CaroSession.UserToken.Session.SessionId
            }, true, null, CaroSession.SkipCertificateCheck);
            // Writing each element separately, rather than the array, lets later cmdlets receive
            // one category per pipeline object.
            foreach (var item in categories)
            {
                WriteObject(item);
            }
        }
    }
}
