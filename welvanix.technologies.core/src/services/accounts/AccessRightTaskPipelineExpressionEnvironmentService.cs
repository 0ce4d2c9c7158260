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
    /// related to access rights.
    /// </summary>
    public sealed class AccessRightTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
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
        /// Creates a new AccessRightTaskPipelineExpressionEnvironmentService instance.
        /// </summary>
        public AccessRightTaskPipelineExpressionEnvironmentService()
        {
            // Expressions call these functions by the keys "getAccessRightCategory" and
            // "accessRightCategoryToRights".
            this.functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "getAccessRightCategory", this.getAccessRightCategory },
                { "accessRightCategoryToRights", this.accessRightCategoryToRights }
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
        /// Gets an access right category by accessing the storage.
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the access right category.</returns>
        private object getAccessRightCategory(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check parameter count.
            if (parameters.Length != 1)
            {
                // Exactly one argument, the category id, is required.
                throw new ArgumentException("wrong parameter count");
            }

            // Check the first parameter.
            if (!parameters[0].TryConvert(out int categoryId))
            {
                throw new ArgumentException("int expected as parameter 0");
            }

            // Get the access right category.
            var category = this.storage.GetAccessRightCategory(categoryId);
            // A missing category throws instead of returning null to the expression.
            if (category == null)
            {
                throw new ArgumentException("Category not found");
            }

            // Return the result.
            return category;
        }

        /// <summary>
        /// Gets a list of rights from provided access right category.
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the expression script result.</returns>
        private object accessRightCategoryToRights(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check parameter count.
            if (parameters.Length != 2)
            {
                // Exactly two arguments are required, in this order: technology id, then category
                // id.
                throw new ArgumentException("wrong parameter count");
            }

            // Check the first parameter.
            if (!parameters[0].TryConvert(out int technologyId))
            {
                throw new ArgumentException("int expected as parameter 0");
            }

            // Check the second parameter.
            if (!parameters[1].TryConvert(out int categoryId))
            {
                throw new ArgumentException("int expected as parameter 1");
            }

            // Get the access right category.
            var connector = this.registry.GetTechnologyConnector(technologyId);
            // The technology is checked before the category, so when both ids are unknown the
            // error reports the technology.
            if (connector == null)
            {
                throw new ArgumentException("Technology not found");
            }
            // The category comes from shared storage, independent of the technology. The connector
            // alone decides which rights the category maps to.
            var category = this.storage.GetAccessRightCategory(categoryId);
            if (category == null)
            {
                throw new ArgumentException("Category not found");
            }

            // Return the result.
            return connector.AccessRightConnector.GetCategoryRights(category);
        }
    }
}
