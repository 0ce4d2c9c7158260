using System;
using System.Linq;
using welvanix.core.framework.data.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Base class for all operator expressions.</summary>
    internal abstract class OperatorExpression : Expression
    {
        /// <summary>
        /// The result types the arithmetic operators produce.
        /// </summary>
        protected static readonly Type[] NumberTypes = new[] { typeof(double), typeof(long), typeof(int) };

        /// <summary>
        /// Type matching is exact through GetType(), so subclasses and other numeric types such as
        /// sbyte, ushort, uint, decimal and BigInteger never qualify.
        /// </summary>
        private static readonly Type[] PossibleToIntTypes = new[] { typeof(byte), typeof(short), typeof(int) };

        private static readonly Type[] PossibleToLongTypes = new[] { typeof(byte), typeof(short), typeof(int), typeof(long) };

        /// <summary>
        /// Float is accepted for double conversion but not for int or long, so a float operand only
        /// works on the double path.
        /// </summary>
        private static readonly Type[] PossibleToDoubleTypes = new[] { typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double) };


        /// <summary>Constructor.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        protected OperatorExpression(int startPosition, int endPosition) :
            base(startPosition, endPosition)
        {
        }


        /// <summary>
        /// A null value throws from GetType() here. Callers wrap that exception like any other
        /// conversion failure.
        /// </summary>
        protected double ConvertToDouble(object value)
        {
            if (PossibleToDoubleTypes.Contains(value.GetType()))
            {
                return Convert.ToDouble(value);
            }

            // This names the runtime type of the value that was rejected, such as decimal.
            throw new InvalidCastException($"Can not cast type {value.GetType()} to double");
        }


        protected long ConvertToLong(object value)
        {
            if (PossibleToLongTypes.Contains(value.GetType()))
            {
                return Convert.ToInt64(value);
            }

            throw new InvalidCastException($"Can not cast type {value.GetType()} to long");
        }


        /// <summary>
        /// Long is not accepted here, so a long operand must be routed to the long path before this
        /// method is reached.
        /// </summary>
        protected int ConvertToInt(object value)
        {
            if (PossibleToIntTypes.Contains(value.GetType()))
            {
                return Convert.ToInt32(value);
            }

            throw new InvalidCastException($"Can not cast type {value.GetType()} to int");
        }
    }
}
