using System.Collections.Generic;
using welvanix.core.framework.data.expressions;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Base class for expressions that represent a unary operator.</summary>
    internal abstract class UnaryOperatorExpression : OperatorExpression
    {
        /// <summary>Reference to the operand of the unary operator.</summary>
        protected readonly Expression Operand;


        /// <summary>Constructor.</summary>
        /// <param name="startPosition">
        ///     The position of the first character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="endPosition">
        ///     The position after the last character of this expression in the expression text from which
        ///     this expression tree was created from.
        /// </param>
        /// <param name="operand">The operand of the unary operator.</param>
        protected UnaryOperatorExpression(int startPosition, int endPosition, Expression operand) :
            base(startPosition, endPosition)
        {
            // Subclasses read this operand when they evaluate.
            this.Operand = operand;
        }


        /// <summary>Gets the variable names that are accessed while evaluating this expression.</summary>
        /// <exception cref="ExpressionCompilerException">If a failure occurs when calculating the accessed variables.</exception>
        /// <returns>A dictionary containing all the variables names (including boolean flags for 'IsLocationPath').</returns>
        public override Dictionary<string, bool> GetAccessedVariableNames()
        {
            // A unary operator reads exactly the variables its operand reads.
            return Operand.GetAccessedVariableNames();
        }
    }
}
