using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using welvanix.core.framework.services;
using welvanix.suite.webApi.controllers;
using welvanix.suite.webApi.interfaces;

namespace welvanix.suite.webApi.handlers
{
    public sealed class ServiceManagerMessageHandler : DelegatingHandler
    {
        /// <summary>
        /// The inner task is awaited, so EndCall in the finally runs once the response is complete.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                BaseApiController.serviceManager = WebApiApplication.GetServiceManager();
                var apiCalls = BaseApiController.serviceManager?.GetFeature<IWebApiCalls>();
                // -1 marks a call that was never started because IWebApiCalls is unavailable.
                var requestId = apiCalls?.StartCall() ?? -1;
                try
                {
                    var result = await base.SendAsync(request, cancellationToken);
                    return result;
                }
                finally
                {
                    apiCalls?.EndCall(requestId);
                }
            }
            catch(Exception ex)
            {
                // Exceptions thrown anywhere in the pipeline land here; the exception text
                // becomes the body of a 500 response.
                return new HttpResponseMessage { StatusCode = HttpStatusCode.InternalServerError, Content = new StringContent(ex.ToString()) };
            }
        }
    }
}
