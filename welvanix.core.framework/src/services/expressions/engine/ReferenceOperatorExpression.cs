using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.expressions;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents a reference expression in an <see cref="Expression" /> tree, e.g. 'a.b'.</summary>
    internal sealed class ReferenceOperatorExpression : BinaryOperatorExpression
    {
        /// <summary>Initialize the new instance of the <see cref="ReferenceOperatorExpression" /> class.</summary>
        /// <param name="expressionText">The expression text in which this expression has been found.</param>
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
        /// <exception cref="ExpressionCompilerException">If secondOperand is not a property or function.</exception>
        public ReferenceOperatorExpression(string expressionText, int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
            // The right side of '.' must be a name, an index or a call. Anything else is rejected
            // when the expression is built, not when it is evaluated.
            if (!(secondOperand is IndexOperatorExpression) &&
                !(secondOperand is VariableExpression) &&
                !(secondOperand is FunctionExpression))
            {
                throw new ExpressionCompilerException("Property or function expected", expressionText, secondOperand.StartPosition, secondOperand.EndPosition, null);
            }
        }


        /// <summary>
        /// The left side is evaluated in the outer environment. The right side is evaluated in an
        /// environment bound to that value.
        /// </summary>
        public override object EvaluateValue(IExpressionEvaluationEnvironment expressionEvaluationEnvironment)
        {
            var firstOperandValue = FirstOperand.EvaluateValue(expressionEvaluationEnvironment);

            // Member and index access resolve against the left value as properties, fields or JSON
            // keys.
            if (SecondOperand is VariableExpression || SecondOperand is IndexOperatorExpression)
            {
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, SecondOperand.EvaluateValue(new PropertyReferenceExpressionEvaluationEnvironment(firstOperandValue, expressionEvaluationEnvironment)));
            }
            else
            {
                // A two-element list whose second element is a string is treated as an [instance,
                // type name] pair, so methods are resolved on the named type. Otherwise a Type
                // value means static calls and any other value means calls on its runtime type.
                return expressionEvaluationEnvironment.ReturnEvaluationResult(this, firstOperandValue is List<object> list && list.Count == 2 && list[1] is string typeName ? SecondOperand.EvaluateValue(new FunctionReferenceExpressionEvaluationEnvironment(list[0], Type.GetType(typeName), expressionEvaluationEnvironment, SecondOperand))
                                                                                                                                  : SecondOperand.EvaluateValue(new FunctionReferenceExpressionEvaluationEnvironment(firstOperandValue, firstOperandValue as Type ?? firstOperandValue.GetType(), expressionEvaluationEnvironment, SecondOperand)));
            }
        }
    }
}
