/*
 * Exposes the session endpoints under api/v1: logging in, reading a stored session, returning the
 * current token, logging out, and reading or writing a per-user data string. Each action fetches
 * its services from serviceManager at call time. Every failure that reaches the outer catch is
 * logged through ILogger, if one is available, and answered with HTTP 500. Login tries the managed
 * user store first only when unit testing or when the licensed product edition is 0 or 100; if
 * that is skipped or throws, it falls back to a Windows account login and answers 401 if that
 * throws. Actions marked [UserToken(true)] read the inherited userToken rather than resolving
 * sessionId themselves.
 */
using System;
using System.Web.Http.Description;
using System.Security.Principal;
using System.Web.Http;
using welvanix.core.framework;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
    /// <summary>
    /// Four actions share the route session/login and differ only by HTTP verb: PUT logs in, GET
    /// reads a session, POST refreshes and DELETE logs out.
    /// </summary>
    [RoutePrefix("api/v1")]
    public sealed class SessionController : BaseApiController
    {
        #region - Methods -
        [Route("session/login")]
        [ResponseType(typeof(UserTokenData))]
        [HttpPut]
        public IHttpActionResult Login([FromBody]UserLoginData userLoginData )
        {
            try
            {                
                // All three services are fetched before any branch, because both login paths below
                // need certificates and userManagement.
                ILicenseStorage licenseStorage = serviceManager.GetFeature<ILicenseStorage>();
                ICertificates certificates = serviceManager.GetFeature<ICertificates>();
                IUserManagement userManagement = serviceManager.GetFeature<IUserManagement>();

                int productEdition = licenseStorage.GetProductEdition();
                
                // Other editions skip the managed store and go straight to the Windows login
                // below.
                if(Diagnostic.IsUnitTesting || productEdition == 0 || productEdition == 100)
                {
                    // Any exception from the managed login is swallowed, so control always reaches
                    // the Windows login block rather than returning an error here.
                    try
                    {
                        // The client sends the password encrypted; it is decrypted through
                        // ICertificates with argument 6, turned into a SecureString and wrapped
                        // with the same certificates object in PasswordData.
                        return Ok(userManagement.LoginUser(userLoginData.UserName, new PasswordData(certificates, certificates.Decrypt(userLoginData.Password, 6).ToSecureString()), userLoginData.HostName));
                    }
                    catch{}
                }
            
                // Every exception in this block, whether from the account lookup or from
                // LoginWindowsUser, becomes 401, so only failures outside it, such as from
                // fetching the services or the edition, give 500.
                try
                {
                    // A null or empty user name makes the NTAccount constructor throw, and off
                    // Unix the Translate call throws for a name that maps to no account; both end
                    // in 401 before any password check.
                    NTAccount ntAccount = new System.Security.Principal.NTAccount(userLoginData.UserName);
                    // Mono maps no account names; on Unix the logon tells whether the account exists.
                    if (Environment.OSVersion.Platform != PlatformID.Unix)
                        ntAccount.Translate(typeof(System.Security.Principal.SecurityIdentifier));

                    //Username and password are correct
                    UserTokenData userData = userManagement.LoginWindowsUser(userLoginData.UserName, new PasswordData(certificates, certificates.Decrypt(userLoginData.Password, 6).ToSecureString()), userLoginData.HostName);

                    return Ok(userData);
                }
                catch
                {
                    //Username and password are incorrect
                    return StatusCode( System.Net.HttpStatusCode.Unauthorized );
                }
            }
            catch(Exception e)
            {
                // The null-conditional calls let the 500 still be returned when serviceManager or
                // the logger is absent.
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while login user: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("session/login")]
        [ResponseType(typeof(UserSessionData))]
        [HttpGet]
        public IHttpActionResult GetSession([FromUri]Guid sessionId)
        {
            try
            {                
                // The storage result is returned with 200 as is; unlike the lookups in the
                // configuration controller, no null check turns a missing session into 404.
                return Ok(serviceManager.GetFeature<IUserSessionStorage>().GetSession(sessionId));
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting token: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("session/login")]
        [ResponseType(typeof(UserTokenData))]
        [UserToken(true)]
        [HttpPost]
        public IHttpActionResult Refresh([FromUri]Guid sessionId)
        {
            try
            {                
                // Returns the inherited userToken unchanged; nothing in this method renews or
                // reissues it.
                return Ok(userToken);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while refreshing token: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("session/login")]
        [ResponseType(typeof(bool))]
        [HttpDelete]
        public IHttpActionResult Logout([FromUri]Guid sessionId)
        {
            try
            {
                // The bool from IUserManagement.Logout goes straight to the client, so an unknown
                // session is reported through that value rather than a 404.
                bool result = serviceManager.GetFeature<IUserManagement>().Logout(sessionId);

                return Ok(result);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while logout: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("session/user-data")]
        [ResponseType(typeof(string))]
        [UserToken(true)]
        [HttpGet]
        public IHttpActionResult GetUserData([FromUri] Guid sessionId)
        {
            try
            {
                // The user id comes from userToken; sessionId is bound from the URI but not read
                // in this method.
                string result = serviceManager.GetFeature<IUserManagement>().GetUserData(userToken.UserInformation.Id);

                return Ok(result);
            }
            catch(Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while getting user data: {0}", e));
                return InternalServerError(e);
            }
        }

        [Route("session/user-data")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [HttpPost]
        public IHttpActionResult SetUserData([FromUri] Guid sessionId, [FromBody]string userData)
        {
            try
            {
                // As in GetUserData, the target user is taken from userToken, and the body string
                // is passed unchanged with the bool from SetUserData returned.
                return Ok(serviceManager.GetFeature<IUserManagement>().SetUserData(userToken.UserInformation.Id, userData));
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(this.GetType().Name, string.Format("Error while setting user data: {0}", e));
                return InternalServerError(e);
            }
        }
        #endregion
    }
}
