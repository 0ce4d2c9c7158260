/*
 * Lists token kinds for the expression engine: Unknown and EndOfInput, bracket, list and
 * expression delimiters, values, identifiers, operators, condition parts and separators.
 */
namespace welvanix.core.framework.services.expressions.engine
{
   public enum TokenType
   {
      Unknown,
      EndOfInput,
      BracketOpen,
      BracketClose,
      ListBegin,
      ListEnd,
      ExpressionBegin,
      ExpressionEnd,
      Value,
      Identifier,
      Operator,
      ConditionOperator,
      ConditionSeparator,
      Separator
   }
}
