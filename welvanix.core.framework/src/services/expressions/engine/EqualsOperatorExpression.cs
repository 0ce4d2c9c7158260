namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>Represents an equals expression in an <see cref="Expression" /> tree, e.g. 'a = b'.</summary>
    internal sealed class EqualsOperatorExpression : CompareOperatorExpression
    {
        public EqualsOperatorExpression(int startPosition, int endPosition, Expression firstOperand, Expression secondOperand) :
            base(startPosition, endPosition, firstOperand, secondOperand)
        {
        }


        protected override bool ConvertCompareResult(int compareResult)
        {
            return compareResult == 0;
        }
    }
}
