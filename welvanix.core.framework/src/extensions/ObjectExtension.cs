using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.extensions
{
    public static class ObjectExtension
    {
        private static readonly Regex IdentifierRegex = new Regex(@"^[_a-zA-Z][_a-zA-Z0-9]*$");
        private static readonly Regex ExpressionRegex = new Regex(@"\""@@.*?@@\""");
        
        /// <summary>
        /// Converts the given object to the given type. If this is not possible, using Json conversion, the default type value will be returned.
        /// </summary>
        /// <typeparam name="T">The conversion target type.</typeparam>
        /// <param name="obj">The given source object to be converted.</param>
        /// <returns>The converted object of the given type, or the default value of the given type, if the convert was not possible.</returns>
        public static T Convert<T>(this object obj)
        {
            // An instance already of type T is returned as is; otherwise a JSON round trip is
            // tried and any failure yields default(T), so null from a failed conversion cannot be
            // told apart from a real null.
            if (obj is T t)
                return t;
            
            try
            {
                return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Tries to convert the given object to the given type. If this is not possible, using Json conversion, the default type value will be returned.
        /// </summary>
        /// <typeparam name="T">The conversion target type.</typeparam>
        /// <param name="obj">The given source object to be converted.</param>
        /// <param name="result">Returns the converted object of the given type, or the default value of the given type, if the convert was not possible.</param>
        /// <returns><b>True</b> if the conversion was successful or otherwise <b>False</b>.</returns>
        public static bool TryConvert<T>(this object obj, out T result)
        {
            if (obj is T t)
            {
                result = t;
                return true;
            }

            try
            {
                result = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
                return true;
            }
            catch
            {
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Executes the property scripts (<code>$skip</code>, <code>$foreach</code>) contained within the given object.
        /// </summary>
        /// <typeparam name="TObject">The type of the object.</typeparam>
        /// <param name="obj">The respective object.</param>
        /// <param name="clone">The reference to the cloning service.</param>
        /// <param name="expressionEvaluator">The reference to the expression evaluator.</param>
        /// <param name="variables">Addition variable identifiers and associated values.</param>
        /// <param name="functions">Additional functions which will be available on expression evaluation.</param>
        /// <returns>Returns the respective script execution object.</returns>
        public static TObject ExecutePropertyScripts<TObject>(this TObject obj, IClone clone, IExpressionEvaluator expressionEvaluator, ref List<ExpressionVariableData> variables, Dictionary<string, System.Func<IExpressionEvaluationEnvironment, object[], object>> functions) where TObject : class
        {
            if (obj == null)
                return default;

            // The object goes through JSON into a JToken tree, scripts run on that tree, and the
            // result is deserialized back, so only JSON-serializable members survive.
            return JsonConvert.DeserializeObject<TObject>(JsonConvert.SerializeObject(executePropertyScripts(JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(obj)), clone, expressionEvaluator, ref variables, functions)));
        }

        private static JToken executePropertyScripts(JToken jToken, IClone clone, IExpressionEvaluator expressionEvaluator, ref List<ExpressionVariableData> variables, Dictionary<string, System.Func<IExpressionEvaluationEnvironment, object[], object>> functions)
        {
            if (jToken is JObject jObject)
            {
                // Properties are copied first because the object is mutated or detached while
                // iterating.
                var jProperties = jObject.Properties().ToArray();
                foreach (var jProperty in jProperties)
                {
                    switch (jProperty.Name)
                    {
                        case "$skip":
                            if (jObject.Parent == null)
                                throw new System.NullReferenceException(@"$foreach can only be used within parent objects.");

                            if (!(jObject.Parent is JArray skipParentArray))
                                throw new System.InvalidOperationException(@"$foreach can only be used within arrays");

                            // When the condition is true the object is removed from its array and
                            // processing of its remaining properties stops.
                            if (expressionEvaluator.Evaluate<bool>(jProperty.Value.ToString(), variables.ToArray(), functions))
                            {
                                skipParentArray.Remove(jObject);
                                jObject = null;
                                break;
                            }

                            break;
                        case "$foreach":
                            if (jObject.Parent == null)
                                throw new System.NullReferenceException(@"$foreach can only be used within parent objects.");

                            if (!(jObject.Parent is JArray foreachParentArray))
                                throw new System.InvalidOperationException(@"$foreach can only be used within arrays");

                            var forEachInfo = jProperty.Value.ToString();
                            // The value must be "identifier, expression" with something after the
                            // comma.
                            var partIndex = forEachInfo.IndexOf(',');
                            if (partIndex < 0 || partIndex >= forEachInfo.Length - 1)
                                throw new System.ArgumentException(@"Missing parameters for $foreach statement: " + forEachInfo);

                            var parts = forEachInfo.Split(new[] { ',' }, 2).Select(part => part.Trim()).ToArray();
                            if (parts.Any(string.IsNullOrEmpty))
                                throw new System.ArgumentException(@"Missing parameter value for $foreach statement: " + forEachInfo);

                            if (!IdentifierRegex.IsMatch(parts[0]))
                                throw new System.ArgumentException(@"First parameter value for $foreach statement must be an identifier: " + parts[0]);

                            // The template is detached and its $foreach removed before cloning, so
                            // clones do not iterate again.
                            var templateIndex = foreachParentArray.IndexOf(jObject);
                            foreachParentArray.Remove(jObject);

                            jObject.Remove(jProperty.Name);
                            var iterationObjects = expressionEvaluator.Evaluate<IList>(parts[1], variables.ToArray(), functions);
                            // Whole-word match of the loop identifier, replaced only inside quoted
                            // "@@...@@" expressions.
                            var iteratingRegex = new Regex(@"\b" + parts[0] + @"\b");
                            for (var i = 0; i < iterationObjects.Count; i++)
                            {
                                // Clones are inserted in order where the template stood.
                                var cloneJObject = clone.CloneObject(jObject);
                                foreachParentArray.Insert(templateIndex + i, cloneJObject);

                                // Each iteration gets a unique variable such as "___item__0__",
                                // added to the shared variables list passed by ref so later
                                // evaluations can see it.
                                var variableName = $@"___{parts[0]}__{i}__";
                                
                                variables.Add(new ExpressionVariableData(variableName, iterationObjects[i]));
                                foreach (var childJProperty in cloneJObject.Properties())
                                {
                                    var value = JsonConvert.SerializeObject(childJProperty.Value);
                                    var valMatches = ExpressionRegex.Matches(value);
                                    // Matches are replaced from last to first so earlier match
                                    // indices stay valid after the string length changes.
                                    for (var iMatch = valMatches.Count - 1; iMatch >= 0; iMatch--)
                                    {
                                        var match = valMatches[iMatch];
                                        var newMatch = iteratingRegex.Replace(match.Value, variableName);
                                        value = value.Substring(0, match.Index) + newMatch + value.Substring(match.Index + match.Length);
                                    }

                                    childJProperty.Value = JsonConvert.DeserializeObject<JToken>(value);
                                }
                            }

                            break;
                        default:
                            jProperty.Value = executePropertyScripts(jProperty.Value, clone, expressionEvaluator, ref variables, functions);
                            break;
                    }

                    // Set to null after a $skip removal; the remaining properties of a removed
                    // object are not processed.
                    if (jObject == null)
                        break;
                }

                return jToken;
            }

            if (jToken is JArray jArray)
            {
                // Array is copied because $skip and $foreach add and remove elements of this array
                // during recursion.
                foreach (var arr in jArray.ToArray())
                {
                    executePropertyScripts(arr, clone, expressionEvaluator, ref variables, functions);
                }
            }

            return jToken;
        }
    }
}
