/*
 * Builds documentation views that join modification records with the user comments attached to
 * them and the accounts of those comments' authors. Both actions follow the same three steps:
 * query modify documentations, turn their distinct comment ids into an in-list query for the
 * comments, then resolve each distinct author id through the user management storage. The first
 * action hands the caller's query to ReceiveQueryStorageData. The second reads two queue streams
 * itself, each under a fresh ticket, and keeps only records made through the requested system's
 * entry points. Any exception is logged and returned as an internal server error.
 */
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.webApi.attributes;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.documentation;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.documentation;
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;

namespace welvanix.suite.webApi.controllers.v1
{
    /// <summary>
    /// <see cref="ApiController"/> class for <see cref="welvanix.technologies.core.interfaces.documentation"/> features
    /// </summary>
    [RoutePrefix("api/v1/documentation")]
    public sealed class DocumentationController : BaseApiController
    {
        /// <summary>
        /// GET modification documentation according to given query.
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="storageQuery">Query to receive modification documentation</param>
        /// <returns>Comments and it's complyInformation</returns>
        [Route("modification")]
        [ResponseType(typeof(ModificationDocumentationData))]
        [UserToken(true)]
        [UserRoles("/documentation/read")]
        [HttpPost]
        public IHttpActionResult GetModificationDocumentations([FromUri] Guid sessionId, [FromBody] StorageQueryData storageQuery)
        {
            try
            {
                // Both features are fetched before any query runs, so a failure to get either one
                // ends in the catch block before any data is read.
                var documentStorage = serviceManager.GetFeature<IDocumentationReadStorage>(true);
                var userManagementStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.userManagement.IUserManagementStorage>(true);

                // The caller's query goes to the storage unchanged. The extension supplies the
                // query id and collects the streamed rows.
                var modifyDocumentations = serviceManager.ReceiveQueryStorageData<ModifyDocumentationData>(
                    queryId => documentStorage.QueryModifyDocumentations(storageQuery, queryId));

                // Several modifications can share one comment, so the ids are de-duplicated before
                // they become strings. For example, UserCommentIds 7, 7 and 9 give Values ["7",
                // "9"]. With no modifications, Values is empty and the comment query is still
                // issued.
                var currentQuery = new QueryData()
                {
                    Operation = QueryData.ValueInListOperation,
                    Name = "CommentId",
                    Values = (from md in modifyDocumentations select md.UserCommentId).
                    ToHashSet().Select(id => id.ToString()).ToArray()
                };

                // A new StorageQueryData wraps only the in-list condition. Nothing else from the
                // caller's query applies to the comment lookup.
                var userComments = serviceManager.ReceiveQueryStorageData<CommentData>(
                    queryId => documentStorage.QueryUserComments(
                        new StorageQueryData { Query = currentQuery }, queryId));

                // Distinct author ids mean each account is looked up once, even when one author
                // wrote many of the comments.
                var userDatas = (from uc in userComments select uc.AuthorUserId).Distinct().
                    Select(userId => userManagementStorage.GetAccount(userId).AccountInformation).ToArray();

                // The three arrays are returned side by side. A client links modifications to
                // comments by comment id and comments to users by author id.
                return Ok(new ModificationDocumentationData
                {
                    CommentUsers = userDatas,
                    UserComments = userComments.ToArray(), 
                    ModifyDocumentations = modifyDocumentations.ToArray()
                });
            }
            catch (Exception e)
            {
                // The null-conditional calls let logging be skipped when the service manager or
                // the logger is unavailable, so the original exception still reaches
                // InternalServerError.
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting modification documentation: {e}");

                return InternalServerError(e);
            }
        }

        /// <summary>
        /// GET object modify documentation
        /// </summary>
        /// <param name="sessionId">Id of the user session</param>
        /// <param name="technologyId">Id of the technology</param>
        /// <param name="systemId">Id of the system</param>
        /// <param name="objectUri">Uri of the object</param>
        /// <returns>Technology object modify documentationss</returns>
        [Route("object/{technologyId}/{systemId}")]
        [ResponseType(typeof(ObjectDocumentationData))]
        [UserToken(true)]
        [UserRoles("/documentation/read")]
        [HttpGet]
        public IHttpActionResult GetObjectModifyDocumentations(
                [FromUri] Guid sessionId, [FromUri] int technologyId, [FromUri] int systemId,  [FromUri] string objectUri)
        {
            try
            {
                var documentationFeature = serviceManager.GetFeature<IDocumentationReadStorage>(true);
                var userFeature = serviceManager.GetFeature<welvanix.core.framework.interfaces.userManagement.IUserManagementStorage>(true);
                // The URI alone may name objects of other systems and technologies, so only documentations made through an entry
                // point of the requested system and technology are kept.
                var systemEntryPointIds = serviceManager.GetFeature<welvanix.technologies.core.interfaces.configuration.ISystemStorage>(true)
                    .GetSystemSystemEntryPoints(systemId).Where(sep => sep.TechnologyId == technologyId).Select(sep => sep.Id).ToArray();

                // These lists are filled only from the stream reads below. If a query call returns
                // false, its list stays empty.
                var userComments = new System.Collections.Generic.List<CommentData>();
                var modifyDocumentations = new System.Collections.Generic.List<ModifyDocumentationData>();

                // The ticket names the receiver stream and is also passed to the query, which ties
                // the results to this stream.
                var reportTicket = Guid.NewGuid();
                using (var qrs = new welvanix.core.framework.services.communication.stream.
                    QueueReceiverStream<ModifyDocumentationData>(serviceManager, reportTicket.ToString(), 120))
                {
                    // The stream already exists under the ticket when the query starts. Only an
                    // exact match on ResourceUri is requested, and the entry point filter is
                    // applied while reading.
                    var isQueried = documentationFeature.QueryModifyDocumentations(
                        new StorageQueryData
                        {
                            Query = new QueryData
                            {
                                Name = "ResourceUri",
                                Operation = QueryData.ValueEqualOperation,
                                Value = objectUri
                            }
                        }
                        , reportTicket);

                    // A record is kept only when its modify result's entry point is one of the ids
                    // gathered above. A system with no entry points of this technology therefore
                    // yields no records.
                    if (isQueried)
                        while (qrs.Read(out var readData))                        
                            if (systemEntryPointIds.Contains(readData.ModifyResult.SystemEntryPointId))
                                modifyDocumentations.Add(readData);
                }

                // This is built the same way as in the first action, but from the filtered list.
                // Comments that belong only to discarded records are not fetched.
                var currentQuery = new QueryData()
                {
                    Operation = QueryData.ValueInListOperation,
                    Name = "CommentId",
                    Values = (from md in modifyDocumentations select md.UserCommentId).
                    ToHashSet().Select(id => id.ToString()).ToArray()
                };

                // A fresh ticket is needed here, because the first stream and its ticket were
                // disposed with the using block.
                reportTicket = Guid.NewGuid();
                using (var qrs = new welvanix.core.framework.services.communication.stream.
                    QueueReceiverStream<CommentData>(serviceManager, reportTicket.ToString(), 120))
                {
                    var isQueried = documentationFeature.QueryUserComments(
                        new StorageQueryData { Query = currentQuery }, reportTicket);

                    if (isQueried)
                        while (qrs.Read(out var readData))
                            userComments.Add(readData);
                }

                // Author ids are de-duplicated before the account lookups, as in the first action.
                var userDatas = (from uc in userComments select uc.AuthorUserId).Distinct().
                    Select(userId => userFeature.GetAccount(userId).AccountInformation).ToArray();

                // StartIndex and TotalModifyDocumentationCount are set to -1 rather than computed.
                // The arrays hold every row that was read and kept.
                return Ok(new ObjectDocumentationData
                {
                    StartIndex = -1,
                    TechnologyId = technologyId,
                    SystemId = systemId,
                    ObjectUri = objectUri,
                    TotalModifyDocumentationCount = -1,
                    CommentUsers = userDatas,
                    UserComments = userComments.ToArray(),
                    ModifyDocumentations = modifyDocumentations.ToArray()
                });
            }
            catch (Exception e)
            {
                serviceManager?.GetFeature<ILogger>(true)?.Error(GetType().Name,
                    $"Error while getting object modification documentation: {e}");

                return InternalServerError(e);
            }
        }        
    }
}
