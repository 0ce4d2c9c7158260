using System.Collections.Generic;

namespace welvanix.core.framework.services.expressions.engine
{
    /// <summary>
    /// Character sets shared by the expression parser and compiler. Letters are held in lowercase
    /// only, as the parser looks them up lowercased.
    /// </summary>
    public abstract class ExpressionCharSets
    {
        /// <summary>Characters that start a number.</summary>
        protected static readonly HashSet<char> NumberCharacterSet = new HashSet<char>("0123456789");

        /// <summary>Base markers that may follow a leading '0': hex, binary, octal and decimal.</summary>
        protected static readonly HashSet<char> NumberFormatCharacterSet = new HashSet<char>("xbod");

        /// <summary>Characters that continue a number: digits, hex digits and the decimal point.</summary>
        protected static readonly HashSet<char> ExtendedNumberCharacterSet = new HashSet<char>("0123456789abcdef.");

        /// <summary>Characters that make up operators.</summary>
        protected static readonly HashSet<char> OperatorCharacterSet = new HashSet<char>("+-*/%=<>!~&|.");

        /// <summary>Characters that start an identifier.</summary>
        protected static readonly HashSet<char> IdentifierCharacterSet = new HashSet<char>("abcdefghijklmnopqrstuvwxyz_");

        /// <summary>Characters that continue an identifier.</summary>
        protected static readonly HashSet<char> ExtendedIdentifierCharacterSet = new HashSet<char>("abcdefghijklmnopqrstuvwxyz_0123456789");
    }
}
