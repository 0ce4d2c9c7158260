/*
 * Membership test: reports whether the second operand's value occurs in the list given by the
 * first operand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class ListContainsOperatorExpression : ListBinaryOperatorExpression
    {
        public ListContainsOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand)
            : base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }

        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            try
            {
                var list = getList(expressionEvaluationEnvironment);
                // List.Contains uses the default Equals, so a boxed int 1 does not match a boxed
                // long 1.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, list.Contains(SecondOperand.EvaluateValue(expressionEvaluationEnvironment)));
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

        private List<object> getList(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var firstValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            // A List<object> is used directly and any other IEnumerable<object> is copied; a null
            // value makes ToList throw, and a non-enumerable value or a list of a value type fails
            // the cast, and both failures are wrapped.
            return (firstValue as List<object>) ?? ((IEnumerable<object>)firstValue).ToList();
        }
    }
}
