using System;
using System.Collections.Generic;
using System.Text;

using welvanix.core.framework.services.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
    /// <summary>
    /// Provides an interface for document scripts.
    /// </summary>
    internal interface IDocumentScript
    {
        /// <summary>
        /// Gets if this is an empty script.
        /// </summary>
        bool IsEmptyScript { get; }

        /// <summary>
        /// Executes the script.
        /// </summary>
        /// <param name="environment">Evaluation environment.</param>
        /// <param name="existingResult">Optional existing result.</param>
        /// <returns>Result.</returns>
        StringBuilder Execute(ExpressionEvaluationEnvironment environment, StringBuilder existingResult = null);

        /// <summary>
        /// Sets globals.
        /// </summary>
        /// <param name="variables">Variables with their values.</param>
        /// <param name="functions">Functions with their delegates.</param>
        void SetGlobals(Dictionary<string, object> variables = null, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions = null);

        /// <summary>
        /// Executes the script with an empty evaluation environment.
        /// </summary>
        /// <param name="existingResult">Optional existing result.</param>
        /// <returns>Result.</returns>
        StringBuilder Execute(StringBuilder existingResult = null);
    }
}
