/*
 * Serves read-only claim lookups over HTTP GET under api/v1/claims. Single claims and claim ids
 * come from the IClaimCache feature, and technology claims come from IAccountStorage. Every action
 * requires a user token and the /configuration/systems role. Each resolves its feature through the
 * static serviceManager, which ServiceManagerMessageHandler assigns before each request, and
 * answers 200 with the result. Any exception is logged and turned into a 500 response that carries
 * the exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.controllers.v1;
using welvanix.technologies.core.interfaces.accounts;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class ClaimController : BaseApiController
    {
        [Route("claims/id/{claimId}"), ResponseType(typeof(ClaimData)), UserToken, UserRoles("/configuration/systems"), HttpGet]
        public IHttpActionResult GetClaim(Guid sessionId, [FromUri] int claimId)
        {
            try
            {
                // The result is returned as-is, including null when the cache has no entry.
                var claim = serviceManager.GetFeature<IClaimCache>().GetClaim(claimId);
                return Ok(claim);
            }
            catch (Exception ex)
            {
                // The null-conditional calls keep a missing service manager or logger from
                // throwing inside the catch, so the 500 response is still returned.
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting claim by id: {ex}");
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Despite the method name, this returns the claim id for an account reference built from
        /// the type and id.
        /// </summary>
        [Route("claims/ref/{accountReferenceType}/{accountReferenceId}"), ResponseType(typeof(int)), UserToken, UserRoles("/configuration/systems"), HttpGet]
        public IHttpActionResult GetAccounts(Guid sessionId, [FromUri] string accountReferenceId, [FromUri] int accountReferenceType)
        {
            try
            {
                // The route's reference type and id are combined into one account reference before
                // the cache lookup, so both route segments take part in finding the claim id.
                var claimId = serviceManager.GetFeature<IClaimCache>().GetClaimId(accountReferenceId.ToAccountReference(accountReferenceType));
                return Ok(claimId);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting claim id: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("claims/default-account-claim"), ResponseType(typeof(technologies.core.data.TechnologyClaimData)), UserToken, UserRoles("/configuration/systems"), HttpGet]
        public IHttpActionResult GetDefaultAccountTechnologyClaim(Guid sessionId)
        {
            try
            {
                // The storage call runs once, and the three scans below all reuse its list, so
                // within a tier the earlier entry in list order wins.
                var claims = serviceManager.GetFeature<IAccountStorage>().GetTechnologyClaims();
                // Preference order: Win32, then any technology above Universal, then any claim.
                // Every tier requires a non-empty short name and FQDN. Returns null when none
                // qualify.
                var defaultClaim = claims.FirstOrDefault(tc => tc.TechnologyId == technologies.core.constants.TechnologyIds.ActiveDirectory && tc.ClaimShortName?.Length > 0 && tc.ClaimFullQualifiedDomainName?.Length > 0) ??
                                    claims.FirstOrDefault(tc => tc.TechnologyId > 0 && tc.ClaimShortName?.Length > 0 && tc.ClaimFullQualifiedDomainName?.Length > 0) ??
                                    claims.FirstOrDefault(tc => tc.ClaimShortName?.Length > 0 && tc.ClaimFullQualifiedDomainName?.Length > 0);

                // Example: take [TechnologyId 0 with both names, a non-ActiveDirectory id above 0
                // with both names, an ActiveDirectory claim with an empty FQDN]. The first tier
                // finds nothing, so the second tier returns the non-ActiveDirectory claim.
                return Ok(defaultClaim);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting claim id: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("claims/account-claims"), ResponseType(typeof(technologies.core.data.TechnologyClaimData[])), UserToken, UserRoles("/configuration/systems"), HttpGet]
        public IHttpActionResult GetAccountTechnologyClaims(Guid sessionId)
        {
            try
            {
                var claims = serviceManager.GetFeature<IAccountStorage>().GetTechnologyClaims();
                // Unlike the default-claim endpoint, this returns the list unfiltered, including
                // claims whose short name or FQDN is empty.
                return Ok(claims);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<ILogger>()?.Error(GetType().Name, $"Error while getting claim id: {ex}");
                return InternalServerError(ex);
            }
        }
    }
}
