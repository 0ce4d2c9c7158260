/*
 * Base for API controllers, holding per-thread serviceManager and userToken fields;
 * ServiceManagerMessageHandler assigns serviceManager per request, and controller actions read
 * both.
 */
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.services;
using System;
using System.Web.Http;

namespace welvanix.suite.webApi.controllers
{
    public abstract class BaseApiController : ApiController
    {
        [ThreadStatic]
        public static ServiceManager serviceManager;

        [ThreadStatic]
        public static UserTokenData userToken;
    }
}
