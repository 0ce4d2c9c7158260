/*
 * Serves GET api/v1/certificate, returning the public Web API certificate from the ICertificates
 * feature; no UserToken or UserRoles attribute is applied to this action.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.interfaces.security;
using welvanix.suite.webApi.attributes;

namespace welvanix.suite.webApi.controllers.v1
{
	[RoutePrefix("api/v1")]
	public sealed class CertificateController : BaseApiController
	{
		/// <summary>
		/// Gets the certificate of the WebAPI
		/// </summary>
		[Route("certificate")]
		[ResponseType(typeof(string))]
		[HttpGet]
		public IHttpActionResult GetCertificate()
		{
			try
			{
				var cert = serviceManager.GetFeature<ICertificates>().GetPublicWebApiCertificate();
				return Ok(cert);
			}
			catch (Exception ex)
			{
				// Null-conditional calls keep a null serviceManager from throwing again here, so
				// the 500 result is still returned.
				serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting certificate: {ex}");
				serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>()?.Error(GetType().Name, $"Error while getting certificate: {ex}");
				return InternalServerError(ex);
			}
		}
	}
}
