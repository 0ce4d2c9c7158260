using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Expression that evaluates a list of value expressions to a list of their values.</summary>
    internal sealed class ValueListExpression : Expression
    {
        /// <summary>The value expressions.</summary>
        private readonly Expression[] valueExpressions;


        /// <summary>Initialize the new instance of the <see cref="ValueListExpression" /> class.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="valueExpressions">The value expressions.</param>
        public ValueListExpression(int startPosition, int endPosition, Expression[] valueExpressions) :
            base(startPosition, endPosition)
        {
            // The array is kept by reference and evaluated in order.
            this.valueExpressions = valueExpressions;
        }


        /// <summary>Gets the variable names that are accessed while evaluating this expression.</summary>
        /// <exception cref="ExpressionCompilerException">If a failure occurs when calculating the accessed variables.</exception>
        /// <returns>A dictionary containing all the variables names (including boolean flags for 'IsLocationPath').</returns>
        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            // The accumulator starts as null and relies on Merge to handle a null left side. With
            // no value expressions the result stays null rather than an empty dictionary.
            Dictionary<string, bool> result = null;

            foreach (var valueExpression in valueExpressions)
            {
                result = result.Merge(valueExpression.GetAccessedVariableNames());
            }

            return result;
        }


        /// <summary>
        /// Evaluates each element in order into a new List&lt;object&gt;. An element that throws
        /// aborts the whole list.
        /// </summary>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            return expressionEvaluationEnvironment.ReturnEvaluationResult(this, valueExpressions.Select(valueExpression => valueExpression.EvaluateValue(expressionEvaluationEnvironment)).ToList());
        }
    }
}
