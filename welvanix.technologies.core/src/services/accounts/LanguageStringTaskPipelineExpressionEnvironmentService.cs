using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.tasks.taskPipeline;
using Newtonsoft.Json.Linq;

namespace welvanix.technologies.core.services.accounts
{
    /// <summary>
    /// Represents a service for setting up expression environments for task pipelines 
    /// related to language strings.
    /// </summary>
    public sealed class LanguageStringTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// Represents a dictionary of functions used in expressions.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;

        /// <summary>
        /// Service injected upon instantiation.
        /// Used to externalize language strings.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ILanguageStrings languageStrings = null;

        /// <summary>
        /// Creates a new LanguageStringTaskPipelineExpressionEnvironmentService instance.
        /// </summary>
        public LanguageStringTaskPipelineExpressionEnvironmentService()
        {
            // Expressions reach the function by the key "getStringResource", so renaming the key
            // breaks existing pipeline scripts.
            this.functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "getStringResource", this.getStringResource }
            };
        }

        /// <summary>
        /// Gets the function references made available by the service for expressions.
        /// </summary>
        /// <param name="taskPipelineDefinition">The instance of the task pipeline definition encapsulating the task pipeline.</param>
        /// <returns>A dictionary containing the references to the functions that cen be used in the expressions.</returns>
        public override Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> GetFunctions(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // The same dictionary instance is returned for every pipeline definition. Callers that
            // modify it change it for all pipelines.
            return this.functions;
        }

        /// <summary>
        /// Gets the variables made available by the service for the expressions.
        /// </summary>
        /// <param name="taskPipelineDefinition">The instance of the task pipeline definition encapsulating the task pipeline.</param>
        /// <returns>Represents references to variables that can be accessed in expression scripts.</returns>
        public override ExpressionVariableData[] GetVariables(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // This service supplies functions only and contributes no variables.
            return null;
        }

        /// <summary>
        /// Gets the language string with the provided identifier.
        /// </summary>
        /// <param name="environment">The instance of the IexpressionEvaluationEnvironment.</param>
        /// <param name="parameters">The parameter list of the expression function.</param>
        /// <returns>Returns the language string.</returns>
        private string getStringResource(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Check the function's parameters.
            if (parameters == null)
            {
                // The first three checks guarantee that parameters[0] is non-null before the type
                // tests and before the final error message calls GetType on it.
                throw new ArgumentNullException(nameof(parameters));
            }
            if (parameters.Length == 0)
            {
                throw new ArgumentException(nameof(parameters));
            }
            if (parameters[0] == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            // Check for a language string data type.
            if (parameters[0] is LanguageStringData languageStringData)
            {
            // Every branch resolves against the invariant culture, never the caller's culture.
            return this.languageStrings.GetLanguageString(languageStringData, CultureInfo.InvariantCulture);
            }
            // Check for message data.
            else if (parameters[0] is MessageData message)
            {
                return this.languageStrings.GetLanguageString(message.Message, CultureInfo.InvariantCulture);
            }
            // Check for an integer.
            else if (parameters[0] is int intValue)
            {
                // For an integer id, every remaining parameter becomes a format argument. For
                // example, (42, "a", 7) resolves id 42 with parameters ["a", 7].
                return this.languageStrings.GetLanguageString(new LanguageStringData
                {
                    Id = intValue,
                    Parameters = parameters.Skip(1).ToArray()
                }, CultureInfo.InvariantCulture);
            }
            // Check for JSON to convert the JSON into LanguageStringData.
            else if (parameters[0] is JObject jObject)
            {
                // A JSON object is accepted only if it maps to an Id greater than zero. Otherwise
                // control falls through to the unsupported-type exception below.
                languageStringData = jObject
                        .ToObject<LanguageStringData>();
                if (languageStringData != null && languageStringData.Id > 0)
                {
                    return this.languageStrings.GetLanguageString(languageStringData, CultureInfo.InvariantCulture);
                }
            }
            // No parameter array was found.
            throw new ArgumentException("Type of parameter (" + parameters[0].GetType().Name + ") not supported for function 'getStringResource'.");
        }
    }
}
