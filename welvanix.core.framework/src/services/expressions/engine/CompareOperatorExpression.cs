using System;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Base class for the comparison operators; subclasses turn the compare result into the bool result.</summary>
    internal abstract class CompareOperatorExpression : BinaryOperatorExpression
    {
        /// <summary>Constructor.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="firstOperand">The left operand of the binary operator.</param>
        /// <param name="secondOperand">The right operand of the binary operator.</param>
        protected CompareOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }


        /// <summary>Converts the result of comparing the first with the second operand value to the result of this operator.</summary>
        /// <param name="compareResult">Negative, zero or positive, as the first value is less than, equal to or greater than the second.</param>
        protected abstract bool ConvertCompareResult(int compareResult);


        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var firstOperandValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);
            var secondOperandValue = SecondOperand.EvaluateValue(expressionEvaluationEnvironment);

            try
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, ConvertCompareResult(compareValues(firstOperandValue, secondOperandValue)));
            }
            catch (ExpressionEvaluationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }


        /// <summary>
        /// Null is less than any other value. Numbers are compared after bringing them to a common
        /// type, strings ordinally, other values of one type through IComparable. Values that are
        /// neither ordered nor equal can not be compared.
        /// </summary>
        private int compareValues(object firstValue, object secondValue)
        {
            if (firstValue == null || secondValue == null)
            {
                return (firstValue == null ? 0 : 1) - (secondValue == null ? 0 : 1);
            }

            CastOperandValues(ref firstValue, ref secondValue);

            if (firstValue is string firstString && secondValue is string secondString)
            {
                return string.CompareOrdinal(firstString, secondString);
            }

            if (firstValue.GetType() == secondValue.GetType() && firstValue is IComparable comparable)
            {
                return comparable.CompareTo(secondValue);
            }

            if (firstValue.Equals(secondValue))
            {
                return 0;
            }

            throw new InvalidOperationException($"Can not compare type {firstValue.GetType()} with type {secondValue.GetType()}");
        }
    }
}
