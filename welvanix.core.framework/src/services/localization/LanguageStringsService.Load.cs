/*
 * Resolves a LanguageStringData into text for a culture. GetLanguageString takes the data's own
 * Strings table, or otherwise the table registered under its Id. It then picks the entry for the
 * culture name and formats it with the parameters. Each parameter goes through toString, which
 * resolves nested language strings with the same culture and formats other values culture-aware.
 * Load fills the languageStrings registry shared with the other partial part. An injected
 * configuration flag can wrap every result with its Id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.services.localization
{
    public sealed partial class LanguageStringsService
    {
        /// <summary>
        /// Converts one format argument. A nested language string, given directly, as a JObject, or
        /// as any object whose JSON has its shape, is resolved recursively. Anything else falls
        /// back to ordinary formatting.
        /// </summary>
        private string toString(object parameter,
                                System.Globalization.CultureInfo cultureInfo)
        {
            if (parameter == null)
            {
                return string.Empty;
            }
            else if (parameter is LanguageStringData data)
            {
                return GetLanguageString(data,
                                         cultureInfo);
            }
            try
            {
                LanguageStringData data;
                if (parameter is Newtonsoft.Json.Linq.JObject jObject)
                {
                    data = jObject.ToObject<LanguageStringData>();

                    return GetLanguageString(data,
                                             cultureInfo);
                }
                else
                {
                    // Round-tripping through JSON lets an object of another type with the same
                    // properties be read as a LanguageStringData. Only output wrapped in braces,
                    // which is a JSON object, is tried.
                    var parameterJson = Newtonsoft.Json.JsonConvert.SerializeObject(parameter);

                    if (!string.IsNullOrEmpty(parameterJson) &&
                        parameterJson.StartsWith("{",
                                                 StringComparison.Ordinal) &&
                        parameterJson.EndsWith("}",
                                               StringComparison.Ordinal))
                    {
                        data = Newtonsoft.Json.JsonConvert.DeserializeObject<LanguageStringData>(parameterJson);

                        // A non-zero Id plus both property names must be present, so plain objects
                        // are not mistaken for language strings. Data with Id 0 is never resolved
                        // here.
                        if (data != null &&
                            data.Id != default &&
                            parameterJson.Contains("\"Strings\":") &&
                            parameterJson.Contains("\"Parameters\":"))
                        {
                            return GetLanguageString(data,
                                                     cultureInfo);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed conversion is only logged and falls through to plain formatting, so one
                // bad argument does not abort the whole string.
                LogError(exception.Message);
            }

            // Prefers a public ToString(IFormatProvider) overload. For example, 1.5 with de-DE
            // becomes "1,5". If there is no such overload or it returns null, parameterless
            // ToString is used.
            return (string)parameter.GetType().GetMethod("ToString",
                                                         new Type[]
                                                         {
                                                             typeof(System.IFormatProvider)
                                                         })?.Invoke(parameter,
                                                                    [cultureInfo]) ?? parameter.ToString();
        }

        protected override void Load()
        {
            base.Load();

            RegisterLanguageStrings(CoreLanguageResources);
        }

        /// <summary>
        /// Uses Dictionary.Add, so an Id that is already registered, including a second Load,
        /// throws ArgumentException.
        /// </summary>
        public void RegisterLanguageStrings(Dictionary<int, Dictionary<string, string>> moduleLanguageStrings)
        {
            foreach (var moduleLanguageString in moduleLanguageStrings)
            {
                languageStrings.Add(moduleLanguageString.Key,
                                    moduleLanguageString.Value);
            }
        }

        /// <summary>
        /// Wraps literal text in the "{0}" resource, so braces inside the text are not read as
        /// format items.
        /// </summary>
        public LanguageStringData CreateLanguageString(string text)
        {
            return new LanguageStringData()
            {
                Id = ConstantStringResource,
                Parameters = [text]
            };
        }

        public string GetLanguageString(LanguageStringData languageString,
                                        System.Globalization.CultureInfo cultureInfo)
        {
            if (languageString == null)
            {
                return string.Empty;
            }

            // A null culture means en-US.
            cultureInfo ??= DefaultCulture;

            string value;

            // Inline Strings take precedence over the registry. If there are no inline strings and
            // the Id is unregistered, strings is null.
            var strings = languageString.Strings ?? (languageStrings.TryGetValue(languageString.Id,
                                                                                 out var items) ? items : null);

            if (strings != null)
            {
                // The match is exact on the culture name, so "de-AT" falls back to the first entry
                // enumerated. An empty table yields an empty string.
                if (!strings.TryGetValue(cultureInfo.Name,
                                         out value))
                {
                    value = strings.FirstOrDefault().Value ?? string.Empty;
                }

                // Without parameters the pattern is returned unformatted, so literal braces
                // survive. Otherwise a pattern with more items than parameters makes string.Format
                // throw. For example, Id 2 with "a","-","b" gives "a-b".
                value = (languageString.Parameters?.Length ?? 0) == 0 ? value : string.Format(value,
                                                                                              languageString.Parameters.Select(parameter => toString(parameter,
                                                                                                                                                     cultureInfo)).ToArray());
            }
            else
            {
                // For example, Id 42 under en-US gives "-- unknown string resource (en-US, 42)
                // --".
                value = string.Format("-- unknown string resource ({0}, {1}) --",
                                      cultureInfo.Name,
                                      languageString.Id);
            }

            // In editorial mode, Id 2 with value "a-b" returns "[2] {a-b}". A missing
            // configuration counts as false.
            return this.applicationConfiguration?.GetValue("isEditorialMode",
                                                           false) ?? false ? $"[{languageString.Id}] {{{value}}}" : value;
        }

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;
    }
}
