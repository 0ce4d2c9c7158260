/*
 * Registers named functions on an expression evaluation environment so that expressions can read
 * typed values from a scanned resource's properties, check application password expiry dates,
 * build account references and work with string lists. Each function gets its arguments as an
 * untyped object array and casts them by position, so an expression must pass them in the expected
 * order and types or the cast throws. Most property readers share one pattern: an optional third
 * boolean argument, true when left out, chooses between a type default and null when the value is
 * missing or does not parse. List arguments go through getEnumerable, which accepts JSON arrays,
 * typed lists and arrays, and object lists and arrays.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace welvanix.technologies.core.extensions
{
    public static class ExpressionEvaluationEnvironmentExtension
    {
        /// <summary>
        /// The serviceManager is captured by the getClaimName closure and is resolved on each call,
        /// not at registration. The same environment is returned so that registrations can be
        /// chained.
        /// </summary>
        public static ExpressionEvaluationEnvironment AddAccountAnalysisFunctions(this ExpressionEvaluationEnvironment environment, ServiceManager serviceManager)
        {
            environment.RegisterFunction("hasProperty", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                // string.Equals here is ordinal and case-sensitive, so "Mail" does not match
                // "mail". The result is true even when the matching property has an empty value.
                return resource.Properties.Any(property => property.Name.Equals(propertyName));
            });
            environment.RegisterFunction("getPropertyBool", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                // Leaving out the third argument means true. For example, getPropertyBool(r, "x")
                // yields false for a missing property, while getPropertyBool(r, "x", false) yields
                // null.
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or a
                // missing (null) value falls through to the default branch.
                if (!bool.TryParse(resource.Properties.GetValue(propertyName), out var value))
                {
                    return setDefaultValue ? (object)false : null;
                }

                return value;
            });
            environment.RegisterFunction("getClaimName", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var claimId = (int)parameters[0];
                // An unknown claim id yields an empty string through the null-conditional and
                // null-coalescing steps.
                return serviceManager.GetFeature<welvanix.core.framework.interfaces.claim.IClaimCache>(true)
                    .GetClaim(claimId)?.GetClaimName() ?? string.Empty;

            });
            environment.RegisterFunction("getPropertyString", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                var value = resource.Properties.GetValue(propertyName);
                if (value == null)
                {
                    // This branch is taken only when the property is absent. A property that is
                    // present but empty passes through as an empty string.
                    return setDefaultValue ? string.Empty : null;
                }

                return value;
            });
            environment.RegisterFunction("getPropertyStringList", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                var values = resource.Properties.GetValues(propertyName);
                if ((values == null) && !setDefaultValue)
                {
                    return null;
                }

                // The values are wrapped as List<object> so that the result can be fed back into
                // getEnumerable-based functions such as stringListContains. A missing property
                // with the default turned on gives an empty list.
                return new List<object>((values ?? new string[] { }).ToList());
            });
            environment.RegisterFunction("getPropertyInt", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                // Parsing uses the current culture. A text such as "12.5", or a number beyond the
                // Int32 range, fails and gives 0 or null.
                if (!int.TryParse(resource.Properties.GetValue(propertyName), out var value))
                {
                    return setDefaultValue ? (object)0 : null;
                }

                return value;
            });
            environment.RegisterFunction("getPropertyLong", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                if (!long.TryParse(resource.Properties.GetValue(propertyName), out var value))
                {
                    return setDefaultValue ? (object)0 : null;
                }

                return value;
            });
            environment.RegisterFunction("getPropertyDate", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                // Under the invariant culture with AssumeUniversal, a text without an offset is
                // read as UTC, and the returned DateTime is converted to local time.
                // DateTime.MinValue is the default when the text does not parse.
                if (!DateTime.TryParse(resource.Properties.GetValue(propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var value))
                {
                    return setDefaultValue ? (object)DateTime.MinValue : null;
                }

                return value;
            });
            environment.RegisterFunction("isNullOrEmpty", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var propertyValue = resource.Properties.GetValue(propertyName);
                // A value made only of whitespace counts as not empty here.
                return (propertyValue == null) || propertyValue.Equals(string.Empty);
            });
            environment.RegisterFunction("getPropertyDateTimeOffset", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var setDefaultValue = (parameters.Length < 3) || (bool)parameters[2];
                // Unlike getPropertyDate, this uses the current culture, and a text without an
                // offset is read with the local offset.
                if (!DateTimeOffset.TryParse(resource.Properties.GetValue(propertyName), out var value))
                {
                    return setDefaultValue ? (object)DateTimeOffset.MinValue : null;
                }

                return value;
            });
            environment.RegisterFunction("toDateTimeOffsetLocalTimeString", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var languageCode = (string)parameters[2];
                if (!DateTimeOffset.TryParse(resource.Properties.GetValue(propertyName), out var value))
                {
                    // A missing or unparsable property is reported as a fixed text. The German
                    // text is used only for the exact code "de-DE", and every other code gets the
                    // English text.
                    return languageCode.Equals("de-DE") ? "noch nie angemeldet" : "never logged in";
                }

                // The value is shown in local time using the general date pattern of the given
                // culture. A culture name that .NET does not know throws here.
                return value.LocalDateTime.ToString(new CultureInfo(languageCode));
            });
            environment.RegisterFunction("hasExpiredApplicationPassword", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                // The property holds a flat list of pairs, with a key at each even index and its
                // expiration date right after it.
                var values = resource.Properties.GetValues(propertyName);
                // 0: key
                // 1: expiration date
                if ((values == null) || !values.Any())
                {
                    return false;
                }

                // The loop steps by two and reads the date at i + 1. For example, ["k1",
                // "2020-01-01", "k2", "bad"] returns true at the first pair, and a pair whose date
                // does not parse is skipped.
                for (var i = 0; i < values.Length; i += 2)
                {
                    if (DateTimeOffset.TryParse(values[i + 1], out var expirationDate))
                    {
                        // A date equal to the current moment already counts as expired.
                        if (expirationDate <= DateTimeOffset.UtcNow)
                        {
                            return true;
                        }
                    }
                }

                return false;
            });
            environment.RegisterFunction("hasExpiringApplicationPassword", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                // The cast needs a boxed long, so an expression that passes an int here throws
                // InvalidCastException.
                var expirationDays = (long)parameters[2];
                var values = resource.Properties.GetValues(propertyName);
                // 0: key
                // 1: expiration date
                if ((values == null) || !values.Any())
                {
                    return false;
                }

                for (var i = 0; i < values.Length; i += 2)
                {
                    if (DateTimeOffset.TryParse(values[i + 1], out var expirationDate))
                    {
                        // Dates that have already passed are excluded, so this reports only
                        // passwords that are still valid but close to expiry.
                        if (expirationDate > DateTimeOffset.UtcNow)
                        { 
                            // Both sides are in local time. With expirationDays 7, a date 3.5 days
                            // ahead gives true and one 10 days ahead gives false.
                            if (expirationDate.LocalDateTime.Subtract(DateTime.Now).TotalDays <= expirationDays)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            });
            environment.RegisterFunction("getExpiringApplicationPasswordDateTimeString", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var resource = (ResourceData)parameters[0];
                var propertyName = (string)parameters[1];
                var expirationDays = (long)parameters[2];
                var languageCode = (string)parameters[3];
                var values = resource.Properties.GetValues(propertyName);
                // 0: key
                // 1: expiration date
                if ((values == null) || !values.Any())
                {
                    // An empty string is returned when no pairs exist, which lets templates print
                    // nothing.
                    return "";
                }

                for (var i = 0; i < values.Length; i += 2)
                {
                    if (DateTimeOffset.TryParse(values[i + 1], out var expirationDate))
                    {
                            // There is no future-date check here, so a date in the past gives
                            // negative days and also matches. The first matching pair in list
                            // order wins.
                            if (expirationDate.LocalDateTime.Subtract(DateTime.Now).TotalDays <= expirationDays)
                            {
                                return expirationDate.LocalDateTime.ToString(new CultureInfo(languageCode));
                            }
                    }
                }

                return "";
            });

            environment.RegisterFunction("toAccountReferences", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var ids = getEnumerable<string>(parameters[0]);
                // Convert.ToInt32 accepts a boxed long, a string or an int from the expression,
                // for example 2L becomes 2.
                var type = Convert.ToInt32(parameters[1]);
                if(ids != null)
                {
                    return ids.Select(id => new AccountReferenceData()
                    {
                        Id = id,
                        Type = type
                    }).ToArray();
                }

                return Array.Empty<AccountReferenceData>();
            });
            environment.RegisterFunction("toAccountReferencesArray", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var ids = getEnumerable<string>(parameters[0]);
                var type = Convert.ToInt32(parameters[1]);
                if (ids != null)
                {
                    // Each id becomes its own one-element array, so ["a", "b"] becomes [[a], [b]].
                    return ids.Select(id => new AccountReferenceData[]
                    {
                        new AccountReferenceData()
                        {
                            Id = id,
                            Type = type
                        }
                    }).ToArray();
                }

                return new AccountReferenceData[0][];
            });
            environment.RegisterFunction("toArray", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var item = parameters[0];
                // Wraps any single value, including null, in a one-element array.
                return new object[] { item };
            });
            environment.RegisterFunction("stringListExcept", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var enumerable = getEnumerable<string>(parameters[0]);
                var except = getEnumerable<string>(parameters[1]);
                // Except also removes duplicates, so ["a", "a", "b"] minus ["b"] gives ["a"]. The
                // comparison is ordinal and case-sensitive.
                return enumerable.Except(except).ToList();
            });
            environment.RegisterFunction("stringListJoin", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var seperator = (string)parameters[0];
                var enumerable = getEnumerable<string>(parameters[1]);
                // string.Join writes null elements as empty text.
                return string.Join(seperator, enumerable);
            });
            environment.RegisterFunction("stringListContains", (IExpressionEvaluationEnvironment env, object[] parameters) =>
            {
                var enumerable = getEnumerable<string>(parameters[0]);
                var value = (string)parameters[1];
                // The match is ordinal and case-sensitive.
                return enumerable.Contains(value);
            });
            return environment;
        }

        /// <summary>
        /// A JArray is first turned into List&lt;T&gt;, so it then falls through to the
        /// List&lt;T&gt; branch. For object lists and arrays, OfType silently drops elements that
        /// are not T, so List&lt;object&gt;{"a", 1} yields only "a".
        /// </summary>
        private static IEnumerable<T> getEnumerable<T>(object enumerableObject)
        {
            if (enumerableObject is JArray jArray)
            {
                enumerableObject = jArray.ToObject<List<T>>();
            }

            if (enumerableObject is List<T>)
            {
                return (List<T>)enumerableObject;
            }

            if (enumerableObject is T[])
            {
                return (T[])enumerableObject;
            }

            if (enumerableObject is List<object>)
            {
                return ((List<object>)enumerableObject).OfType<T>();
            }

            if (enumerableObject is object[])
            {
                return ((object[])enumerableObject).OfType<T>();
            }

            // Any other type, such as a single string or a dictionary, ends here with its runtime
            // type named in the message.
            throw new Exception($"unable to cast {enumerableObject.GetType()} into IEnumerable<{typeof(T)}>");
        }
    }
}
