using System.Linq;
using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for the <see cref="LanguageStringData"/> class.
    /// </summary>
    public static class LanguageStringExtension
    {
        /// <summary>
        ///     Creates a <see cref="LanguageStringData"/> instance from an ID.
        /// </summary>
        /// <param name="id">
        ///     The ID to use.
        /// </param>
        /// <param name="parameters">
        ///     Some optional parameters.
        /// </param>
        /// <returns>
        ///     The created <see cref="LanguageStringData"/> instance.
        /// </returns>
        public static LanguageStringData ToLanguageString(
            this int id,
            params object[] parameters)
        {
            return new LanguageStringData
            {
                Id = id,
                Parameters = parameters ?? new object[0]
            };
        }

        /// <summary>
        ///     Creates a <see cref="LanguageStringData"/> instance from a text without any translation.
        /// </summary>
        /// <param name="text">
        ///     The text to use.
        /// </param>
        /// <returns>
        ///     The created <see cref="LanguageStringData"/> instance.
        /// </returns>
        public static LanguageStringData ToLanguageString(
            this string text,
            params object[] parameters)
        {
            return new LanguageStringData
            {
                Id = 1,
                // Parameters follow the text, one space apart: "Resource uri:".ToLanguageString(uri) gives "Resource uri: <uri>".
                Parameters = new object[]{parameters.Length == 0 ? text : string.Join(" ", new object[]{text.TrimEnd()}.Concat(parameters))}
            };
        }

        /// <summary>
        ///     Joins a language string with another.
        /// </summary>
        /// <param name="left">
        ///     The left part of the joint string.
        /// </param>
        /// <param name="separator">
        ///     The separator to use.
        /// </param>
        /// <param name="right">
        ///     The right part of the joint string.
        /// </param>
        /// <returns>
        ///     The joined language string.
        /// </returns>
        public static LanguageStringData Join(
            this LanguageStringData left,
            string separator,
            LanguageStringData right)
        {
            return new LanguageStringData
            {
                Id = 2,
                Parameters = new object[]
                {
                    left,
                    separator,
                    right
                }
            };
        }
    }
}
