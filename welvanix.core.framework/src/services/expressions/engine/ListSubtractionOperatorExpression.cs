/*
 * List difference that copies the first operand, which must be a List<object>, and removes values
 * given by the second.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ListSubtractionOperatorExpression : ListBinaryOperatorExpression
    {
        public ListSubtractionOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                // The copy keeps the first operand's list unchanged; a value that is not a
                // List<object> fails the cast and is wrapped.
                var result = new List<object>((List<object>)FirstOperand.EvaluateValue(expressionEvaluationEnvironment));
                var secondValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

                var secondList = secondValue as List<object>;
                // A list operand removes every occurrence of each of its elements, while a single
                // value removes only its first occurrence: [1,2,1] - [1] gives [2] but [1,2,1] - 1
                // gives [2,1].
                if (secondList != null)
                {
                    result.RemoveAll(secondList.Contains);
                }
                else
                {
                    result.Remove(secondValue);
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
