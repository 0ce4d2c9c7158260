/*
 * List concatenation that builds a new List<object> from both operands, leaving the operand lists
 * unchanged.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ListAdditionOperatorExpression : ListBinaryOperatorExpression
    {
        public ListAdditionOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            // Operands are evaluated before the try block, so their failures propagate without
            // being wrapped by this node.
            var firstValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                var result = new List<object>();
                // Only a List<object> is spread into the result; any other non-null value, even
                // another collection type, is added as one element, and null adds nothing. [1,2] +
                // 3 gives [1,2,3], null + [1] gives [1], and null + null gives an empty list.
                if (firstValue is List<object>)
                {
                    result.AddRange(firstValue as List<object>);
                }
                else if (firstValue != null)
                {
                    result.Add(firstValue);
                }
                if (secondValue is List<object>)
                {
                    result.AddRange(secondValue as List<object>);
                }
                else if (secondValue != null)
                {
                    result.Add(secondValue);
                }

                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, result);
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ExpressionEvaluationException(e.Message, this, e);
            }
        }
    }
}
