using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.tasks.taskPipeline;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.services.accounts
{
    /// <summary>
    /// Represents a service for setting up expression environments for task pipelines 
    /// related to the system configuration.
    /// </summary>
    public sealed class SystemConfigurationTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// Represents a dictionary of functions used in expressions.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;

        /// <summary>
        /// Cached list of SystemEntryPointData.
        /// </summary>
        private SystemEntryPointData[] systemEntryPoints;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to set the current time.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime = null;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to interact with the system configuration storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage = null;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to access claims in cache.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache = null;

        /// <summary>
        /// Service injected upon instantiation.
        /// Gets TechnologyConnectors.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry registry = null;

        /// <summary>
        /// An object reference.
        /// </summary>
        private readonly object access = new object();

        /// <summary>
        /// Represents the last update time of the cache.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Creates a new SystemConfigurationTaskPipelineExpressionEnvironmentService instance.
        /// </summary>
        public SystemConfigurationTaskPipelineExpressionEnvironmentService()
        {
            // Both keys are exposed to expressions. getSystemEntryPointId reuses the lookup done
            // by getSystemEntryPoint.
            this.functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "getSystemEntryPoint", this.getSystemEntryPoint },
                { "getSystemEntryPointId", this.getSystemEntryPointId }
            };
        }

        /// <summary>
        /// Gets the function references made available by the service for expressions.
        /// </summary>
        /// <param name="taskPipelineDefinition">The instance of the task pipeline definition encapsulating the task pipeline.</param>
        /// <returns>A dictionary containing the references to the functions that cen be used in the expressions.</returns>
        public override Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> GetFunctions(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // The same shared dictionary is returned for every pipeline.
            return this.functions;
        }

        /// <summary>
        /// Gets the variables made available by the service for the expressions.
        /// </summary>
        /// <param name="taskPipelineDefinition">The instance of the task pipeline definition encapsulating the task pipeline.</param>
        /// <returns>Represents references to variables that can be accessed in expression scripts.</returns>
        public override ExpressionVariableData[] GetVariables(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // This service supplies functions only and no variables.
            return null;
        }

        /// <summary>
        /// Gets a SystemEntryPoint based on given technology id and input string (uri, or name).
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the result of the function.</returns>
        private object getSystemEntryPoint(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check parameter count.
            if (parameters.Length != 2)
            {
                // Exactly two arguments are required: a technology id and a URI or name.
                throw new ArgumentException("wrong parameter count");
            }

            // Check the first parameter.
            if (!parameters[0].TryConvert(out int technologyId))
            {
                throw new ArgumentException("int expected as parameter 0");
            }

            // Check the second parameter.
            if (!parameters[1].TryConvert(out string uri))
            {
                throw new ArgumentException("string expected as parameter 1");
            }

            // The connector is needed both for the system-name call and for the IsChildUri match
            // below.
            var connector = this.registry.GetTechnologyConnector(technologyId);
            if (connector == null)
            {
                throw new ArgumentException("Technology not found");
            }

            // Get the system name.
            connector.ConfigurationConnector.GetSystemName(this.ServiceManager, uri);

            // Get the system entry point.
            var systemEntryPoint = this.getSystemEntryPoints().FirstOrDefault(sep => sep.TechnologyId == technologyId && connector.ConfigurationConnector.IsChildUri(sep.Uri, uri));

            // Check if the system entry point is not present.
            if (systemEntryPoint == null)
            {
                // Try get claim id and system entry point from claims.
                var claimId = claimCache.GetClaimId(uri.ToAccountReference(AccountReferenceTypes.NameType));
                // Only positive claim ids lead to a lookup in the claim mapping.
                if (claimId > 0)
                {
                    // This is the fallback path. It takes the first mapping entry whose claim list
                    // contains the claim. If no entry matches, the key is the default 0, which the
                    // next check rejects. If several entries match, the order of the returned
                    // mapping decides which one is used.
                    var seId = systemStorage.GetSystemEntryPointClaimMapping()
                        .FirstOrDefault(kvp => kvp.Value.Contains(claimId)).Key;
                    if (seId > 0)
                    {
                        // The entry point is looked up in the cache, which may be up to 60 seconds
                        // old, so a newly mapped id can still yield null.
                        systemEntryPoint = this.getSystemEntryPoints().FirstOrDefault(sep => sep.Id == seId);
                    }
                }
            }

            // Check the result.
            if (systemEntryPoint == null)
            {
                throw new ArgumentException("SystemEntryPoint not found");
            }

            // Return the result.
            return systemEntryPoint;
        }

        /// <summary>
        /// Gets a SystemEntryPoint ID based on given technology id and input string (uri, or name).
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the expression script result.</returns>
        private object getSystemEntryPointId(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Collect SystemEntryPoint, and return an ID.
            var systemEntryPoint = (SystemEntryPointData)this.getSystemEntryPoint(environment, parameters);
            // getSystemEntryPoint either returns a SystemEntryPointData or throws, so this cast
            // does not receive null.
            return systemEntryPoint.Id;
        }

        /// <summary>
        /// Gets a cached list of SystemEntryPoints.
        /// </summary>
        /// <returns>The cached list of SystemEntryPointData.</returns>
        private SystemEntryPointData[] getSystemEntryPoints()
        {
            // Update the cached SystemEntryPoint data every minute.
            lock (this.access)
            {
                // The cache reloads when it is empty or when more than 60 seconds have passed
                // since the last load. For example, a load at 12:00:00 is reused until 12:01:00
                // and refreshed on the next call after that. The lock ensures only one thread
                // reloads at a time.
                if (this.systemEntryPoints is null || lastUpdateTime.AddSeconds(60) < this.currentTime.GetCurrentUtcTime())
                {
                    // The constant-true query selects every system entry point.
                    this.systemEntryPoints = this.ServiceManager.ReceiveQueryStorageData<SystemEntryPointData>(queryId =>
                            this.systemStorage.QuerySystemEntryPoints(new StorageQueryData
                            {
                                Query = new QueryData
                                {
                                    Operation = QueryData.ConstantOperation,
                                    ConstantValue = true
                                }
                            }, queryId));
                    // The timestamp is set after the load completes, so the 60 seconds count from
                    // the end of the query.
                    lastUpdateTime = this.currentTime.GetCurrentUtcTime();
                }
            }
            // Return the cached SystemEntryPoint data.
            return this.systemEntryPoints;
        }
    }
}
