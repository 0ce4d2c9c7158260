/*
 * Escapes text for embedding in SQL: plain values double their single quotes, and LIKE patterns
 * have their special characters bracketed.
 */
using System;
using System.Text;

namespace welvanix.core.storages.mssql.extensions
{
    public static class SqlString
    {
        /// <summary>
        /// Null or empty input yields an empty string; otherwise "O'Neil" becomes "O''Neil".
        /// </summary>
        public static string ToSqlValueString(this string value) => string.IsNullOrEmpty(value) ? string.Empty : value.Replace("'", "''");

        /// <summary>
        /// Brackets each special character so LIKE matches it as a literal, for example "50%_a"
        /// becomes "50[%][_]a".
        /// </summary>
        public static string ToSqlLikeString(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\'':
                        // The quote is doubled inside the brackets so it stays valid in a quoted
                        // literal.
                        sb.Append("['']");
                        break;
                    case '[':
                        sb.Append("[[]");
                        break;
                    case '%':
                        sb.Append("[%]");
                        break;
                    case '_':
                        sb.Append("[_]");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
