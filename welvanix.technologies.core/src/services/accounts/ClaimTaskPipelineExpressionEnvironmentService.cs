using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.tasks.taskPipeline;

namespace welvanix.technologies.core.services.accounts
{
    /// <summary>
    /// Represents a service for setting up expression environments for task pipelines 
    /// related to claims.
    /// </summary>
    public sealed class ClaimTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// Represents a dictionary of functions used in expressions.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to retrieve claims from cache.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache = null;

        /// <summary>
        /// Creates a new ClaimTaskPipelineExpressionEnvironmentService instance.
        /// </summary>
        public ClaimTaskPipelineExpressionEnvironmentService()
        {
            // Expressions call this function by the key "getClaimId".
            this.functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "getClaimId", this.getClaimId }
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
        /// Gets the ID of a claim based on provided identifier and a optional technology Id.
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the expression script result.</returns>
        private object getClaimId(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check parameter count.
            if (parameters.Length == 0 || parameters.Length > 2)
            {
                // One or two arguments are allowed: the claim identifier, and optionally a
                // technology id.
                throw new ArgumentException("wrong parameter count");
            }

            // Check the first parameter.
            if (!parameters[0].TryConvert(out string claimIdentifier))
            {
                throw new ArgumentException("string expected as parameter 0");
            }

            // Check the optional second parameter.
            int technologyId = 0;
            // When the technology id is omitted, it stays 0 and is passed to ToAccountReference as
            // 0.
            if (parameters.Length == 2)
            {
                if (!parameters[1].TryConvert(out technologyId))
                {
                    throw new ArgumentException("int expected as parameter 1");
                }
            }

            // Get the claim Id and check the result.
            var claimId = this.claimCache.GetClaimId(claimIdentifier.ToAccountReference(technologyId));
            // A claim id of 0 means not found, so a missing claim throws instead of returning 0 to
            // the expression.
            if (claimId == 0)
            {
                throw new ArgumentException("Claim not found");
            }

            // Return the result.
            return claimId;
        }
    }
}
