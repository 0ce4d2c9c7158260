/*
 * Declares the service's reserved resource Ids, culture names, built-in resource table and
 * per-instance registry. Load, in the other partial part, copies the built-in table into that
 * registry, and lookups read it by Id and culture name.
 */
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.services;
using System.Collections.Generic;
using System.Globalization;

namespace welvanix.core.framework.services.localization
{
    public sealed partial class LanguageStringsService : Service, ILanguageStrings, IFeature
    {
        /// <summary>
        /// Equals default int, so data whose Id was never set resolves to this placeholder text.
        /// </summary>
        public const int UnknownStringResource = default;
        public const int ConstantStringResource = 1;
        public const int JoinedStringResource = 2;

        public LanguageStringsService()
        {

        }

        public static readonly string EnglishCultureName = "en-US";
        public static readonly string GermanCultureName = "de-DE";

        /// <summary>
        /// Built-in patterns: Id 0 is placeholder text, Id 1 passes its single argument through,
        /// and Id 2 concatenates three arguments.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, string>> CoreLanguageResources = new()
        {
            [UnknownStringResource] = new()
            {
                [EnglishCultureName] = "--unknown string resource--",
                [GermanCultureName] = "--unbekannte Text Ressource--"
            },
            [ConstantStringResource] = new()
            {
                [EnglishCultureName] = "{0}",
                [GermanCultureName] = "{0}"
            },
            [JoinedStringResource] = new()
            {
                [EnglishCultureName] = "{0}{1}{2}",
                [GermanCultureName] = "{0}{1}{2}"
            }
        };
        private static readonly CultureInfo DefaultCulture = CultureInfo.GetCultureInfo(EnglishCultureName);

        /// <summary>
        /// Keyed by resource Id, then by culture name. It starts empty until Load registers the
        /// core table.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> languageStrings = [];
    }
}
