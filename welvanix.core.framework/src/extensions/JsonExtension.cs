/*
 * Turns commented, line-continued JSON text into plain JSON for a parser.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace welvanix.core.framework.extensions
{
    public static class JsonExtension
    {
        /// <summary>
        /// Carriage returns are removed and the text is split on line feeds.
        /// </summary>
        public static string ToJsonString(this string jsonString) => ToJsonString(jsonString.Replace("\r", string.Empty).Split('\n'));

        public static string ToJsonString(this string[] lines)
        {
            var jsonBuilder = new StringBuilder();
            for (int linePos = 0; linePos < lines.Length; linePos++)
            {
                var line = getLine(lines[linePos]);
                // A trailing backslash joins the next line and the backslash itself is dropped.
                // The last line keeps its backslash because there is nothing left to join.
                while (line.EndsWith("\\", StringComparison.Ordinal) && linePos + 1 < lines.Length)
                {
                    linePos++;
                    line = line.Substring(0, line.Length - 1) + getLine(lines[linePos]);
                }
                jsonBuilder.Append(line).Append('\n');
            }
            var jsonString = jsonBuilder.ToString();
            jsonString = Regex.Replace(jsonString, @"^\s*\/\/.*$", string.Empty, RegexOptions.Multiline); // Remove whole-line comments
            jsonString = Regex.Replace(jsonString, @"^\s*\/\*(\s|\S)*?\*\/\s*$", string.Empty, RegexOptions.Multiline); // Remove whole-line multi-line comments
            return jsonString;
        }

        /// <summary>
        /// Cuts a trailing comment only when "//" has a space on each side, then trims the end. For
        /// example, `"a": 1, // note` becomes `"a": 1,`.
        /// </summary>
        private static string getLine(string line)
        {
            var pos = line.IndexOf(" // ", StringComparison.Ordinal);
            if (pos >= 0) line = line.Substring(0, pos);
            return line.TrimEnd();
        }
    }
}
