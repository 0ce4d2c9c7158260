/*
 * Registers language strings per int key as string-to-string maps, creates LanguageStringData from
 * text, and resolves one to text for a given CultureInfo.
 */
using System.Collections.Generic;
using System.Globalization;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.localization
{
    public interface ILanguageStrings : IFeature
    {
        void RegisterLanguageStrings(Dictionary<int, Dictionary<string, string>> moduleLanguageStrings);

        LanguageStringData CreateLanguageString(string text);

        string GetLanguageString(LanguageStringData languageString, CultureInfo cultureInfo);
    }
}
