/*
 * Exposes REST endpoints under api/v1/users for listing, creating, deleting, activating and
 * deactivating accounts, and for changing their roles or passwords. Every action carries
 * UserToken, which loads the token from sessionId, and UserRoles, which demands
 * /configuration/userManagement. The sessionId parameter is never read in the bodies, but it must
 * exist for that filter. Each body fetches a feature from the shared serviceManager and wraps the
 * result in Ok. Any exception inside a body is logged and returned as a 500 response. A denial
 * thrown by the filters happens before the body runs, so these catch blocks never see it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
  [RoutePrefix("api/v1")]
  public sealed class UserManagementController : BaseApiController
  {
    [Route("users")]
    [ResponseType(typeof(WelvanixAccountInformationData[]))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpGet]
    public IHttpActionResult GetAllUsers([FromUri] Guid sessionId)
    {
      try
      {
        // Only the AccountInformation part of each stored account is returned, as an array.
        return Ok(serviceManager.GetFeature<IUserManagementStorage>().GetAllAccounts().Select(u => u.AccountInformation).ToArray());
      }
      catch (Exception e)
      {
        // The null-conditional calls keep logging from throwing when the service manager or logger
        // is absent, so the 500 response is still returned.
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while getting all users: {e}");
        return InternalServerError(e);
      }
    }

    /// <summary>
    /// This template has the same shape as users/{userId}, but it is reached only by GET, while the
    /// userId routes use DELETE and POST.
    /// </summary>
    [Route("users/{userName}")]
    [ResponseType(typeof(WelvanixAccountInformationData[]))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpGet]
    public IHttpActionResult GetUsers([FromUri] Guid sessionId, [FromUri] string userName)
    {
      try
      {
        // The name lookup yields a sequence, so the response is an array even when only one
        // account matches.
        return Ok(serviceManager.GetFeature<IUserManagementStorage>().GetAccounts(userName).Select(u => u.AccountInformation).ToArray());
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while getting users: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users")]
    [ResponseType(typeof(int))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpPut]
    public IHttpActionResult AddUser([FromUri] Guid sessionId, [FromBody] UserCreationData userCreationData)
    {
      try
      {
        var certificates = serviceManager.GetFeature<ICertificates>();
        // The password arrives encrypted. It is decrypted through ICertificates, turned into a
        // SecureString and wrapped in PasswordData along with the certificates feature. AddAccount
        // then receives it together with the role ids, and its int result becomes the response
        // body.
        return Ok(serviceManager.GetFeature<IUserManagement>().AddAccount(userCreationData.UserName, new PasswordData(serviceManager.GetFeature<ICertificates>(), certificates.Decrypt(userCreationData.Password, 6).ToSecureString()), userCreationData.RoleIds));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while adding user: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users/{userId}")]
    [ResponseType(typeof(bool))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpDelete]
    public IHttpActionResult DeleteUser([FromUri] Guid sessionId, [FromUri] int userId)
    {
      try
      {
        // The boolean from DeleteAccount is returned as is, so a false result still gives a 200
        // response.
        return Ok(serviceManager.GetFeature<IUserManagement>().DeleteAccount(userId));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while deleting user: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users/{userId}/activate")]
    [ResponseType(typeof(bool))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpPost]
    public IHttpActionResult ActivateUser([FromUri] Guid sessionId, [FromUri] int userId)
    {
      try
      {
        // As with deletion, a false result from ActivateAccount still yields 200 with false in the
        // body.
        return Ok(serviceManager.GetFeature<IUserManagement>().ActivateAccount(userId));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while activating user: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users/{userId}/deactivate")]
    [ResponseType(typeof(bool))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpPost]
    public IHttpActionResult DeactivateUser([FromUri] Guid sessionId, [FromUri] int userId)
    {
      try
      {
        return Ok(serviceManager.GetFeature<IUserManagement>().DeactivateAccount(userId));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while deactivating user: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users/{userId}/roles")]
    [ResponseType(typeof(bool))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpPost]
    public IHttpActionResult ChangeUserRoles([FromUri] Guid sessionId, [FromUri] int userId, [FromBody] int[] roleIds)
    {
      try
      {
        // The role ids from the request body are handed to SetAccountRoles for the account named
        // in the route.
        return Ok(serviceManager.GetFeature<IUserManagement>().SetAccountRoles(userId, roleIds));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while changing user roles: {e}");
        return InternalServerError(e);
      }
    }

    [Route("users/{userId}/password")]
    [ResponseType(typeof(bool))]
    [UserToken]
    [UserRoles(@"/configuration/userManagement")]
    [HttpPost]
    public IHttpActionResult ChangeUserPassword([FromUri] Guid sessionId, [FromUri] int userId, [FromBody] UserPasswordChangeData passwordChangeData)
    {
      try
      {
        var certificates = serviceManager.GetFeature<ICertificates>();
        // Both the current and the new password are decrypted and wrapped in PasswordData the same
        // way as in AddUser before SetAccountPassword receives them.
        return Ok(serviceManager.GetFeature<IUserManagement>().SetAccountPassword(userId, new PasswordData(serviceManager.GetFeature<ICertificates>(), certificates.Decrypt(passwordChangeData.CurrentPassword, 6).ToSecureString()), new PasswordData(serviceManager.GetFeature<ICertificates>(), certificates.Decrypt(passwordChangeData.NewPassword, 6).ToSecureString())));
      }
      catch (Exception e)
      {
        serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $@"Error while changing user password: {e}");
        return InternalServerError(e);
      }
    }
  }
}
