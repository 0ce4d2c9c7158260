/*
 * Logs each HTTP request at debug level, once on entry and again with the status code and elapsed
 * time after the inner pipeline responds.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using welvanix.core.framework.interfaces.logging;
using welvanix.suite.webApi.controllers;

namespace welvanix.suite.webApi.handlers
{
    public sealed class LogMessageHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            BaseApiController.serviceManager?.GetFeature<ILogger>().Debug("WebAPI", string.Format("--> {0}: {1}", request.Method, request.RequestUri));

            // The stopwatch spans every handler and controller below this one. If base.SendAsync
            // throws, the closing log line is skipped and the exception propagates. Both log lines
            // are skipped while serviceManager is null.
            var response = await base.SendAsync(request, cancellationToken);
            stopwatch.Stop();

            BaseApiController.serviceManager?.GetFeature<ILogger>().Debug("WebAPI", string.Format("<-- {0}: {1}, Status = {2}, Processing-Time = {3}", request.Method, request.RequestUri, response.StatusCode, stopwatch.Elapsed));

            return response;
        }
    }
}
