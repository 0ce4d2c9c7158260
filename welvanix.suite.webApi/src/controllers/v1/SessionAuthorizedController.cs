/*
 * Offers two GET actions on an [Authorize] controller, and both work only with a Windows identity.
 * One returns the caller's account name; the other turns that identity and its group SIDs into an
 * SSO login through IUserManagement. A non-Windows identity gets 412 from the first and 401 from
 * the second, and the second also maps any exception to 401.
 */
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.userManagement;

namespace welvanix.suite.webApi.controllers.v1
{
	[RoutePrefix("api/v1")]
	[Authorize]
	public sealed class SessionAuthorizedController : BaseApiController
	{
		/// <summary>
		/// Gets the requesting user.
		/// </summary>
		[Route("session/authorized")]
		[ResponseType(typeof(string))]
		[HttpGet]
		public IHttpActionResult GetCurrentUser()
		{
			try
			{
				// Any other identity type, including a null User, falls through to 412
				// Precondition Failed.
				if (User?.Identity is WindowsIdentity windowsIdentity)
				{
					return Ok(windowsIdentity.Name);
				}

				return StatusCode(HttpStatusCode.PreconditionFailed);
			}
			catch
			{
				return InternalServerError();
			}
		}

		/// <summary>
		/// Login the current user using the SessionAuthorizedController attribute (Authorize)
		/// </summary>
		[Route("session/authorized/login")]
		[ResponseType(typeof(UserTokenData))]
		[HttpGet]
		public IHttpActionResult LoginCurrentUser([FromUri] string hostName)
		{
			try
			{
				if (!(User?.Identity is WindowsIdentity windowsIdentity))
				{
					return StatusCode(HttpStatusCode.Unauthorized);
				}

				// Each group that is a SecurityIdentifier becomes an account reference of SID
				// type; a null Groups collection yields an empty array, so the login still goes
				// ahead with the name alone.
				var userToken = serviceManager.GetFeature<IUserManagement>()
					.LoginSso(windowsIdentity.Name, (windowsIdentity.Groups ?? new IdentityReferenceCollection())
						.OfType<SecurityIdentifier>()
						.Select(sid => new welvanix.core.framework.data.security.AccountReferenceData()
							{ Id = sid.ToString(), Type = welvanix.core.framework.constants.security.AccountReferenceTypes.SidType })
						.ToArray(), hostName);

				return Ok(userToken);
			}
			catch
			{
				return StatusCode(HttpStatusCode.Unauthorized);
			}
		}
	}
}
