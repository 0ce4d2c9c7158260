using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents a constant value expression in an <see cref="Expression" /> tree.</summary>
    internal sealed class ValueExpression : Expression
    {
        /// <summary>
        /// The literal is stored as parsed and returned unchanged on every evaluation.
        /// </summary>
        private readonly object value;


        /// <summary>Initialize the new instance of the <see cref="ValueExpression" /> class.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="value">The constant value.</param>
        public ValueExpression(int startPosition, int endPosition, object value) :
            base(startPosition, endPosition)
        {
            this.value = value;
        }


        /// <summary>
        /// Constants do not go through ReturnEvaluationResult, so the environment never sees them
        /// as results.
        /// </summary>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            return value;
        }
    }
}
