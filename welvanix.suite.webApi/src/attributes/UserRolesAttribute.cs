/*
 * Restricts Web API actions to users whose role AccessRights, used as regular expressions, match
 * the required role names, and logs and throws UnauthorizedAccessException on denial. It reads the
 * static token that UserTokenAttribute stores, so that token must be set before this check runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.security;
using welvanix.suite.webApi.controllers;

namespace welvanix.suite.webApi.attributes
{
  public sealed class UserRolesAttribute : ActionFilterAttribute
  {
    public string[] RequiredRoles { get; }
    /// <summary>
    /// When true, every required role must be matched; the single-role constructor leaves it false,
    /// so one match is enough.
    /// </summary>
    private readonly bool all;

    public UserRolesAttribute(string requiredRole)
    {
      RequiredRoles = new[]
      {
        requiredRole
      };
    }

    public UserRolesAttribute(bool all, params string[] requiredRoles)
    {
      this.all = all;
      RequiredRoles = requiredRoles;
    }

    public override void OnActionExecuting(HttpActionContext actionContext)
    {
      base.OnActionExecuting(actionContext);

      // IsMatch is not anchored, so AccessRights "/configuration" grants
      // "/configuration/userManagement". An empty RequiredRoles passes when all is true and is
      // denied when it is false.
      if ((all && !RequiredRoles.All(requiredRole => BaseApiController.userToken.UserInformation.Roles.Any(role => new Regex(role.AccessRights).IsMatch(requiredRole))))
       || (!all && !RequiredRoles.Any(requiredRole => BaseApiController.userToken.UserInformation.Roles.Any(role => new Regex(role.AccessRights).IsMatch(requiredRole)))))
      {
        BaseApiController.serviceManager.LogDiagnostic(@"UserRoles", $@"Access denied: required roles = {string.Join(@", ", RequiredRoles)}; user roles = {string.Join(@", ", BaseApiController.userToken.UserInformation.Roles.Select(r => r.Name))} for URI {actionContext.Request.RequestUri.AbsoluteUri}");
        throw new UnauthorizedAccessException();
      }
    }
  }
}
