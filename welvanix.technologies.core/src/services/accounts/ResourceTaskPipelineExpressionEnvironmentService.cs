using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.tasks.taskPipeline;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.core.services.accounts
{
    /// <summary>
    /// Represents a service for setting up expression environments for task pipelines 
    /// related to resources.
    /// </summary>
    public sealed class ResourceTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// Represents a dictionary of functions used in expressions.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to retrieve access right categories from storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAccessRightCategoryStorage storage = null;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to retrieve TechnologyConnectors.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry registry = null;

        /// <summary>
        /// Creates a new ResourceTaskPipelineExpressionEnvironmentService instance.
        /// </summary>
        public ResourceTaskPipelineExpressionEnvironmentService()
        {
            // Expressions call this function by the key "getResourceSystemName".
            this.functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "getResourceSystemName", this.getResourceSystemName }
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
        /// Gets the system name of a resource from a technology connector.
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the expression script result.</returns>
        private object getResourceSystemName(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check parameter count.
            if (parameters.Length != 2)
            {
                // Exactly two arguments are required: a technology id and a resource URI. A null
                // parameters array throws NullReferenceException here instead.
                throw new ArgumentException("wrong parameter count");
            }

            // Check the first parameter.
            if (!parameters[0].TryConvert(out int technologyId))
            {
                // TryConvert decides which values count as ints. A failure here stops the call
                // before any connector lookup.
                throw new ArgumentException("int expected as parameter 0");
            }

            // Check the second parameter.
            if (!parameters[1].TryConvert(out string resourceUri))
            {
                throw new ArgumentException("string expected as parameter 1");
            }

            // Get the technology connector.
            var connector = this.registry.GetTechnologyConnector(technologyId);
            if (connector == null)
            {
                // An unknown technology id is reported as an argument error rather than returning
                // null to the expression.
                throw new ArgumentException("Technology not found");
            }

            // Return the result.
            return connector.ConfigurationConnector.GetSystemName(this.ServiceManager, resourceUri);
        }
    }
}
