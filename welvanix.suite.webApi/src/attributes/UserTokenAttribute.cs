/*
 * Loads the caller's token from the action's sessionId argument and stores it in the static
 * BaseApiController.userToken, which later filters and the actions read.
 */
using System;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.suite.webApi.controllers;

namespace welvanix.suite.webApi.attributes
{
  public sealed class UserTokenAttribute : ActionFilterAttribute
  {
    private readonly bool refreshSession;

    public UserTokenAttribute(bool refreshSession = true)
    {
      this.refreshSession = refreshSession;
    }

    public override void OnActionExecuting(HttpActionContext actionContext)
    {
      base.OnActionExecuting(actionContext);

      var userManagement = BaseApiController.serviceManager.GetFeature<IUserManagement>();
      // The action must take a Guid parameter named sessionId. refreshSession chooses RefreshToken
      // over GetToken.
      BaseApiController.userToken = refreshSession
        ? userManagement.RefreshToken((Guid)actionContext.ActionArguments[@"sessionId"])
        : userManagement.GetToken((Guid)actionContext.ActionArguments[@"sessionId"]);
    }
  }
}
