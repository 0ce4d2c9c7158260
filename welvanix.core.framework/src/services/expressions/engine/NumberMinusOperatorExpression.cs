using System;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents an unary minus expression in an <see cref="Expression" /> tree, e.g. '-a'.</summary>
    internal sealed class NumberMinusOperatorExpression : UnaryOperatorExpression
    {
        /// <summary>Initialize the new instance of the <see cref="NumberMinusOperatorExpression" /> class.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="operand">The operand of the unary operator.</param>
        public NumberMinusOperatorExpression(int startPosition, int endPosition, Expression operand) :
            base(startPosition, endPosition, operand)
        {
        }


        /// <summary>
        /// Unary minus keeps long and int as they are. Any other value must be a boxed double.
        /// </summary>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // The operand is evaluated outside the try, so its own errors are not rewrapped here.
            var operandValue = Operand.EvaluateValue(expressionEvaluationEnvironment);
            try
            {
                if (operandValue is long)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, -(long)operandValue);
                }
                else if (operandValue is int)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, -(int)operandValue);
                }
                else
                {
                    // This is an unboxing cast, so only an exact double succeeds. A float, short,
                    // BigInteger or null operand throws here and is rewrapped below.
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, -(double)operandValue);
                }
            }
            catch (ExpressionEvaluationException)
            {
                // Keeps the position of an error raised deeper in the tree.
                throw;
            }
            catch (Exception exception)
            {
                // Invalid casts and other runtime failures are attributed to this unary node.
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
