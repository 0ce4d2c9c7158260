using System;
using System.Collections.Generic;
using welvanix.core.framework.interfaces.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Base class of all nodes of a compiled expression tree.</summary>
    public abstract class Expression
    {
        /// <summary>The position of the first character of this expression in the expression text.</summary>
        public int StartPosition { get; }

        /// <summary>The position after the last character of this expression in the expression text.</summary>
        public int EndPosition { get; }


        /// <summary>Constructor.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        protected Expression(int startPosition, int endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }


        /// <summary>Gets the variable names that are accessed while evaluating this expression.</summary>
        /// <returns>A dictionary containing all the variables names (including boolean flags for 'IsLocationPath'), or null if none are accessed.</returns>
        public virtual Dictionary<string, bool> GetAccessedVariableNames()
        {
            return null;
        }


        /// <summary>Evaluates the value of this expression.</summary>
        /// <param name="expressionEvaluationEnvironment">The environment this expression is evaluated in.</param>
        /// <returns>The value of this expression.</returns>
        public abstract object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment);


        /// <summary>Evaluates the value of this expression and converts it to bool.</summary>
        public bool EvaluateBoolValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var value = EvaluateValue(expressionEvaluationEnvironment);
            try
            {
                return Convert.ToBoolean(value);
            }
            catch (Exception exception)
            {
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }


        /// <summary>Evaluates the value of this expression and converts it to int.</summary>
        public int EvaluateIntValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var value = EvaluateValue(expressionEvaluationEnvironment);
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception exception)
            {
                throw new ExpressionEvaluationException(exception.Message, this, exception);
            }
        }
    }
}
