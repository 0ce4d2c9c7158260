/*
 * Serves access-right categories read-only under api/v1. Each of the two GET actions resolves
 * IAccessRightCategoryStorage from serviceManager per request and returns the storage result as
 * 200. Any exception is turned into a 500 response. Both routes carry UserToken and the same
 * "/configuration/categories" role path.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.logging;
using welvanix.technologies.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.suite.webApi.controllers.v1;
using welvanix.technologies.core.data;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class AccessRightCategoryController : BaseApiController
    {
        /// <summary>
        /// Returns the whole category list. The sessionId parameter is not read in the method body.
        /// </summary>
        [Route("access-right-categories"), ResponseType(typeof(AccessRightCategoryData[])), UserToken, UserRoles("/configuration/categories"), HttpGet]
        public IHttpActionResult GetCategories(Guid sessionId)
        {
            try
            {
                var categories = serviceManager.GetFeature<IAccessRightCategoryStorage>().GetAccessRightCategories();
                return Ok(categories);
            }
            catch (Exception ex)
            {
                // Unlike the other controllers, failures here return 500 without being logged.
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// The categoryId is taken from the route segment and passed straight to storage.
        /// </summary>
        [Route("access-right-categories/{categoryId}"),UserToken,ResponseType(typeof(AccessRightCategoryData)), UserRoles("/configuration/categories"),HttpGet]
        public IHttpActionResult GetCategory(Guid sessionId, [FromUri]  int categoryId)
        {
            try
            {
                // The result is returned as-is for any categoryId, with no not-found check here.
                var category = serviceManager.GetFeature<IAccessRightCategoryStorage>().GetAccessRightCategory(categoryId);
                return Ok(category);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
    }
}
