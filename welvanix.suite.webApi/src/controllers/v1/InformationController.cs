/*
 * Serves read-only GET endpoints under api/v1/information, each resolving one service from
 * serviceManager, making a single call and returning its value with Ok. The service instance id,
 * health, version, edition and license endpoints take no parameters; analyzers, tools, reports and
 * app-config take a sessionId from the query and carry UserToken and UserRoles("/information").
 * Every method catches any exception, logs it and answers with InternalServerError carrying the
 * exception. The first seven methods also write to LogDiagnostic, and the version endpoint
 * additionally calls WebApiApplication.ShutDownWebApi. The methods share no state and look up
 * their services again on each request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using welvanix.core.framework.data.licenses;
using welvanix.suite.core.data;
using welvanix.suite.core.interfaces;
using welvanix.suite.webApi.attributes;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using Newtonsoft.Json;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class InformationController : BaseApiController
    {
        [Route("information/service-instance-id")]
        [ResponseType(typeof(Guid))]
        [HttpGet]
        public IHttpActionResult GetServiceInstanceId()
        {
            try
            {
                // The singleton feature is fetched per request, and the id is read under the fixed
                // key "welvanix.serviceInstance"; the value is passed to Ok unchanged, while
                // ResponseType documents it as a Guid.
                var defaultSite = serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.ISingleton>(true);
                var defaultResourceUser = defaultSite.GetSingletonId("welvanix.serviceInstance");
                return Ok(defaultResourceUser);
            }
            catch (Exception ex)
            {
                // The null-conditional calls keep the handler from throwing a second exception
                // when serviceManager or the resolved logger is null, so the caller still gets the
                // 500 below; the full exception text goes both to the diagnostic log and to the
                // error logger.
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting service instance id: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting service instance id: {ex}");
                // InternalServerError(ex) produces a 500 response built from the caught exception
                // rather than a generic message.
                return InternalServerError(ex);
            }
        }

        [Route("information/system-health")]
        [ResponseType(typeof(welvanix.core.framework.data.system.SystemHealthData))]
        [HttpGet]
        public IHttpActionResult GetSystemHealth()
        {
            try
            {
                // The health manager computes the data on each call; nothing is cached by this
                // controller, so two calls may return different snapshots.
                var systemHealth = serviceManager.GetFeature<welvanix.core.framework.interfaces.system.ISystemHealthManager>(true);
                var result = systemHealth.GetSystemHealth();
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting system health: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting system health: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/version")]
        [ResponseType(typeof(string))]
        [HttpGet]
        public IHttpActionResult GetVersion()
        {
            try
            {
                // The version comes from ISuiteApi, the same service that lists analyzers and
                // tools further down.
                var suite = serviceManager.GetFeature<ISuiteApi>(true);
                var version = suite.GetVersion();
                return Ok(version);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting version: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting version: {ex}");
                // Only this endpoint calls WebApiApplication.ShutDownWebApi when it fails, and it
                // does so before the 500 response is returned, so a failed version read reaches
                // beyond this single request.
                WebApiApplication.ShutDownWebApi();
                return InternalServerError(ex);
            }
        }

        [Route("information/product-edition")]
        [ResponseType(typeof(int))]
        [HttpGet]
        public IHttpActionResult GetProductEdition()
        {
            try
            {
                // The edition, license info, configuration and validity endpoints all resolve
                // ILicenseStorage separately and differ only in the getter they call and the error
                // text they log.
                var licenseStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.licenses.ILicenseStorage>(true);
                var edition = licenseStorage.GetProductEdition();
                return Ok(edition);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting product edition: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting product edition: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/license/info")]
        [ResponseType(typeof(LicenseInfoData))]
        [HttpGet]
        public IHttpActionResult GetLicenseInformation()
        {
            try
            {
                var licenseStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.licenses.ILicenseStorage>(true);
                var licenseInfo = licenseStorage.GetLicenseInfo();
                return Ok(licenseInfo);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting license information: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting license information: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/license/configuration")]
        [ResponseType(typeof(object))]
        [HttpGet]
        public IHttpActionResult GetLicenseConfiguration()
        {
            try
            {
                var licenseStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.licenses.ILicenseStorage>(true);
                // ResponseType is object here, so whatever shape the storage returns is serialized
                // without a declared schema.
                var licenses = licenseStorage.GetLicenseConfiguration();
                return Ok(licenses);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting license configuration: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting license configuration: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/license/validity")]
        [ResponseType(typeof(LicenseValidityData))]
        [HttpGet]
        public IHttpActionResult GetLicenseValidity()
        {
            try
            {
                var licenseStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.licenses.ILicenseStorage>(true);
                var licenses = licenseStorage.GetLicenseValidity();
                return Ok(licenses);
            }
            catch (Exception ex)
            {
                serviceManager?.LogDiagnostic(GetType().Name, $"Error while getting license validity: {ex}");
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting license validity: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/analyzers")]
        [ResponseType(typeof(AnalyzerInformationData[]))]
        [UserToken(true)]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetAnalyzers([FromUri] Guid sessionId)
        {
            try
            {
                var suite = serviceManager.GetFeature<ISuiteApi>(true);
                // The analyzer list is returned in the order ISuiteApi produces it; unlike the
                // tools endpoint it is not sorted.
                return Ok(suite.ListAnalyzers());
            }
            catch (Exception ex)
            {
                // From here on the handlers log only through ILogger and skip LogDiagnostic.
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting analyzers: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/tools")]
        [ResponseType(typeof(ToolInformationData[]))]
        [UserToken(true)]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetTools([FromUri] Guid sessionId)
        {
            try
            {
                var suite = serviceManager.GetFeature<ISuiteApi>(true);
                var tools = suite.ListTools();
                // OrderBy sorts by Acronym with the default string comparer, and because it is
                // stable, tools sharing an acronym keep the order ListTools gave them; ToArray
                // materializes the sorted sequence before it is serialized.
                tools = tools.OrderBy(tool => tool.Acronym).ToArray();
                return Ok(tools);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting tools: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/reports/{reportType}")]
        [ResponseType(typeof(AvailableReportConfigurationData[]))]
        [UserToken(true)]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetAvailableReports([FromUri] Guid sessionId, [FromUri] string reportType)
        {
            try
            {
                var reportService = serviceManager.GetFeature<IReportInformation>(true);
                // reportType comes from the route segment and is passed unchanged to the report
                // information service, which decides which configurations match it.
                var result = reportService.GetAvailableReportConfigurations(reportType);
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting reports: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("information/app-config")]
        [ResponseType(typeof(object))]
        [UserToken(true)]
        [UserRoles("/information")]
        [HttpGet]
        public IHttpActionResult GetCurrentAppConfig([FromUri] Guid sessionId)
        {
            try
            {
                var appConfig = serviceManager.GetFeature<welvanix.core.framework.interfaces.configuration.IApplicationConfiguration>(true);
                // The configuration is first rendered to JSON text with a null argument and then
                // parsed back without a target type, so Newtonsoft yields a token tree; returning
                // that instead of the string makes the response a JSON object such as {"a":1}
                // rather than the quoted, escaped text "{\"a\":1}".
                var content = appConfig.ConvertConfigurationToJson(null);
                return Ok(JsonConvert.DeserializeObject(content));
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting app-config: {ex}");
                return InternalServerError(ex);
            }
        }
    }
}
