using System.Text.RegularExpressions;

namespace welvanix.suite.core.extensions
{
    /// <summary>
    /// Extension methods for converting tool IDs between historical and current formats.
    /// </summary>
    public static class ToolConfigurationDataExtension
    {
        /// <summary>
        /// Lowercase letters only after the prefix, so an ID with a second dot, such as
        /// "welvanix.clean.cleaner", never matches and is not converted twice.
        /// </summary>
        private static readonly Regex LegacyToolIdPattern = new Regex(@"^welvanix\.[a-z]+$");
        private static readonly Regex CleanToolIdPattern = new Regex(@"^welvanix\.clean\.[a-z]+$");

        /// <summary>
        /// Converts a legacy tool ID (welvanix.cleaner) to the current format (welvanix.clean.cleaner).
        /// </summary>
        /// <param name="toolId">The tool identifier.</param>
        /// <returns>The converted tool identifier, or the original value if it doesn't match the pattern.</returns>
        public static string ToToolId(this string toolId)
        {
            if (LegacyToolIdPattern.IsMatch(toolId))
            {
                // Only the first "welvanix." is at the start; the pattern allows no other dot, so
                // Replace changes just the prefix. Example: "welvanix.cleaner" becomes
                // "welvanix.clean.cleaner".
                return toolId.Replace("welvanix.", "welvanix.clean.");
            }

            return toolId; // Return original value if it doesn't match the pattern
        }

        /// <summary>
        /// Converts a current tool ID (welvanix.clean.cleaner) to legacy format (welvanix.cleaner).
        /// </summary>
        /// <param name="toolId">The tool identifier.</param>
        /// <returns>The converted tool identifier, or the original value if it doesn't match the pattern.</returns>
        public static string ToLegacyToolId(this string toolId)
        {
            // A null toolId throws here, since Regex.IsMatch rejects null input.
            if (CleanToolIdPattern.IsMatch(toolId))
            {
                return toolId.Replace("welvanix.clean.", "welvanix.");
            }

            return toolId; // Return original value if it doesn't match the pattern
        }
    }
}
