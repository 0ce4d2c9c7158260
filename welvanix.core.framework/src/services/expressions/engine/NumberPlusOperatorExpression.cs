using System;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents an unary plus expression in an <see cref="Expression" /> tree, e.g. '+a'.</summary>
    internal sealed class NumberPlusOperatorExpression : UnaryOperatorExpression
    {
        /// <summary>Initialize the new instance of the <see cref="NumberPlusOperatorExpression" /> class.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="operand">The operand of the unary operator.</param>
        public NumberPlusOperatorExpression(int startPosition, int endPosition, Expression operand) :
            base(startPosition, endPosition, operand)
        {
        }

        /// <summary>
        /// Unary plus returns the operand with its type checked. The accepted types match unary
        /// minus: long, int or an exact boxed double.
        /// </summary>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var operandValue = Operand.EvaluateValue(expressionEvaluationEnvironment);
            try
            {
                if (operandValue is long)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (long)operandValue);
                }
                else if (operandValue is int)
                {
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (int)operandValue);
                }
                else
                {
                    // Unboxing requires exactly a double. Any other type throws and is reported
                    // against this node.
                    return expressionEvaluationEnvironment.ReturnEvaluationResult(this, (double)operandValue);
                }
            }
            catch (ExpressionEvaluationException)
            {
                // Errors already bound to a node are not wrapped a second time.
                throw;
            }
            catch (Exception exception)
            {
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
