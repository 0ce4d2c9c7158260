/*
 * Holds one binary operator's token text, the delegate that builds its expression node, and its
 * priority, all fixed at construction.
 */
namespace welvanix.core.framework.services.expressions.engine
{
    internal sealed class BinaryOperatorConfiguration
    {
        public string OperatorText { get; }
        public BinaryExpressionCreator Create { get; }
        public int Priority { get; }

        public BinaryOperatorConfiguration(string operatorText, BinaryExpressionCreator create, int priority)
        {
            OperatorText = operatorText;
            Create = create;
            Priority = priority;
        }
    }
}
