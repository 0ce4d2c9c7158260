using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.webApi.attributes;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.technology;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace welvanix.suite.webApi.controllers.v1
{
    #region Controller

    /// <summary>
    /// <see cref="ApiController"/> class for <see cref="IAccountCache"/> and <see cref="IAccountStorage"/> features
    /// </summary>
    [RoutePrefix("api/v1")]
    public sealed class AccountController : BaseApiController
    {
        #region Methods        

        /// <summary>
        /// GET action results by account ids
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="accountIds">Ids of the accounts</param>
        /// <returns>Account informations</returns>
        [Route("accounts")]
        [ResponseType(typeof(AccountData[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAccounts([FromUri] Guid sessionId, [FromUri] int[] accountIds)
        {
            // Every action in this controller follows one pattern: resolve the feature, call it,
            // return Ok. Any exception is logged and turned into a 500 response that carries the
            // exception.
            try
            {
                // DateTime.MaxValue is passed as the read time, so the cache is asked for the
                // accounts as of the latest state. The false flag is passed the same way in all
                // three account lookups.
                var accounts = serviceManager.GetFeature<IAccountCache>(true).
                    GetAccountsById(DateTime.MaxValue, accountIds, false);

                // The result of the cache is returned as it is, so whatever the cache gives for
                // empty or unknown ids is what the client sees.
                return Ok(accounts);
            }
            catch (Exception e)
            {
                // The null-conditional operators let logging be skipped when no service manager or
                // logger is available. In that case the error still becomes a 500 response.
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts by ids: {e}");

                // InternalServerError(e) serializes the exception into the response body, so its
                // message and stack trace reach the client.
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET action results by resource ids
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="resourceReferenceIds">Ids of the resource referenceIds</param>
        /// <returns>Account informations</returns>
        [Route("accounts/{scanId}")]
        [ResponseType(typeof(AccountData[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAccountsByResourceId([FromUri] Guid sessionId, [FromUri] Int64[] resourceReferenceIds)
        {
            // The route declares {scanId}, but the action has no scanId parameter. That segment is
            // matched by the route and never read here, and the lookup uses only
            // resourceReferenceIds.
            try
            {
                // Like the id lookup, this asks for the latest state through DateTime.MaxValue. It
                // matches on resource reference ids (Int64) rather than account ids (int).
                var accounts = serviceManager.GetFeature<IAccountCache>(true).
                    GetAccountsByResourceReferenceId(DateTime.MaxValue, resourceReferenceIds, false);

                return Ok(accounts);
            }
            catch (Exception e)
            {
                // This reuses the message from the id lookup, so log entries alone cannot tell the
                // two actions apart.
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts by ids: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET action results by account references
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="accountReferences">References of the accounts</param>
        /// <returns>Account informations</returns>
        [Route("accounts")]
        [ResponseType(typeof(AccountData[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult GetAccounts([FromUri] Guid sessionId, [FromBody] AccountReferenceData[] accountReferences)
        {
            // This is a POST on the same "accounts" route as the GET by ids. Web API picks between
            // the two by HTTP method, so the attribute [HttpPost] must stay on this overload.
            try
            {
                // The references come from the request body. A missing body binds to null and is
                // passed on to the cache unchanged.
                var accounts = serviceManager.GetFeature<IAccountCache>(true).
                    GetAccountsByReference(DateTime.MaxValue, accountReferences, false);

                return Ok(accounts);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET all the available account read times
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <returns>Account read times</returns>
        [Route("accounts/read-times/all")]
        [ResponseType(typeof(DateTime[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAvailableReadTimes([FromUri] Guid sessionId)
        {
            try
            {
                // This reads from the account storage, not the cache. The returned read times are
                // the values a client can later pass as readTime to the query actions.
                var readTimes = serviceManager.GetFeature<IAccountStorage>(true).GetReadTimes();

                return Ok(readTimes);
            }
            catch (Exception e)
            {
                // The same log text is shared by several unrelated actions in this controller.
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET nearest account read times according to given date time
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="readTime">Read time of the cache</param>
        /// <returns>Account read timess</returns>
        [Route("accounts/read-times/nearest")]
        [ResponseType(typeof(DateTime))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetNearestReadTime([FromUri] Guid sessionId, [FromUri] DateTime readTime)
        {
            try
            {
                // ToUniversalTime converts from server local time when the bound value has Kind
                // Unspecified, which is typical for a query-string date without an offset. A value
                // with Kind Utc is left unchanged. Every readTime in this controller is normalized
                // this way before it reaches storage.
                var nearestReadTime = serviceManager.GetFeature<IAccountStorage>(true).GetNearestReadTime(readTime.ToUniversalTime());
                return Ok(nearestReadTime);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET all the account property names
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="readTime">Read time of the account cache</param>
        /// <returns>Account property names</returns>
        [Route("accounts/property-names")]
        [ResponseType(typeof(string[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAccountPropertyNames(
            [FromUri] Guid sessionId, [FromUri] DateTime readTime)
        {
            try
            {
                // The property names depend on the read time, so different snapshots can report
                // different sets of names.
                var accountPropertyNames = serviceManager.GetFeature<IAccountStorage>(true).
                    GetAccountPropertyNames(readTime.ToUniversalTime());

                return Ok(accountPropertyNames);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting account property names: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET all the account property configurations
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <returns>Account property configurations</returns>
        [Route("accounts/property-configurations")]
        [ResponseType(typeof(PropertyConfigurationData[]))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpGet]
        public IHttpActionResult GetAccountProperties([FromUri] Guid sessionId)
        {
            try
            {
                // Passing null as the argument means no filter is applied. The result is therefore
                // not limited to one technology.
                var accountProperties = serviceManager.GetFeature<ITechnologyStorage>(true).
                    GetTechnologyPropertyConfigurations(null);

                return Ok(accountProperties);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting account property configurations: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// POST property configurations
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="propertyConfigurations">Property configurations to update</param>
        [Route("accounts/property-configurations")]
        [ResponseType(typeof(void))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult UpdateAccountProperties([FromUri] Guid sessionId, [FromBody] PropertyConfigurationData[] propertyConfigurations)
        {
            try
            {
                // This writes through the technology storage and returns an empty Ok. Nothing is
                // read back to confirm the update.
                serviceManager.GetFeature<ITechnologyStorage>(true).
                    UpdateTechnologyPropertyConfigurations(propertyConfigurations);

                return Ok();
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while updating account property configurations: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Query account cache according to given query data
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="readTime">Read time of the account cache</param>
        /// <param name="storageQuery">Query data to search accounts</param>
        /// <returns>Quried account result</returns>
        [Route("accounts/query/accounts")]
        [ResponseType(typeof(QueryResultData<AccountData>))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult QueryAccounts(
            [FromUri] Guid sessionId, [FromUri] DateTime readTime, 
            [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                // The storage is resolved once, outside the lambda, so the callback only captures
                // the instance.
                var accountStorage = serviceManager.GetFeature<IAccountStorage>(true);

                // ReceiveQueryStorageData supplies the queryId and collects the results that the
                // storage query produces under it. The lambda must pass that queryId through
                // unchanged, or the results cannot be matched up.
                var result = serviceManager.ReceiveQueryStorageData<AccountData>(
                    queryId => accountStorage.QueryAccounts(readTime.ToUniversalTime(), storageQuery, queryId));

                return Ok(result);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Query member account cache according to given query data
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="readTime">Read time of the account cache</param>
        /// <param name="groupAccountId">Account id of the group to query members</param>
        /// <param name="storageQuery">Query data to search accounts</param>
        /// <returns>Quried account result</returns>
        [Route("accounts/query/members")]
        [ResponseType(typeof(QueryResultData<AccountData>))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult QueryAccountMembers(
            [FromUri] Guid sessionId, [FromUri] DateTime readTime,
            [FromUri] int groupAccountId,
            [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var accountStorage = serviceManager.GetFeature<IAccountStorage>(true);

                // This is the same pattern as QueryAccounts, scoped to the members of
                // groupAccountId at the normalized read time.
                var result = serviceManager.ReceiveQueryStorageData<AccountData>(
                    queryId => accountStorage.QueryMemberAccounts(readTime.ToUniversalTime(), groupAccountId, storageQuery, queryId));

                return Ok(result);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Query member-of account cache according to given query data
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="readTime">Read time of the account cache</param>
        /// <param name="memberAccountId">Account id of the member to query group accounts</param>
        /// <param name="storageQuery">Query data to search accounts</param>
        /// <returns>Quried account result</returns>
        [Route("accounts/query/member-ofs")]
        [ResponseType(typeof(QueryResultData<AccountData>))]
        [UserToken(true)]
        [UserRoles("/tools/data/analysis")]
        [HttpPost]
        public IHttpActionResult QueryAccountMemberOfs(
            [FromUri] Guid sessionId, [FromUri] DateTime readTime,
            [FromUri] int memberAccountId,
            [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                var accountStorage = serviceManager.GetFeature<IAccountStorage>(true);

                // This is the reverse direction: it returns the groups that memberAccountId
                // belongs to at that read time.
                var result = serviceManager.ReceiveQueryStorageData<AccountData>(
                    queryId => accountStorage.QueryMemberOfAccounts(readTime.ToUniversalTime(), memberAccountId, storageQuery, queryId));

                return Ok(result);
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting accounts account references: {e}");

                return InternalServerError(e);
            }
        }
        #endregion
    }
    #endregion
}
