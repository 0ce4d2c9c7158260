/*
 * Holds the state that expression evaluation runs against: a table of variables, a table of named
 * functions, and rules for turning bare identifiers into .NET types. It is used through
 * EvaluateVariableValue for identifiers, EvaluateFunctionValue for calls and
 * ReturnEvaluationResult for computed results. While debugging is on, that last method records
 * "source text = value" lines, which GetDebugResults returns. The constructor sets up default
 * namespaces, optional standard variables and built-in functions for variables, reflection, lists,
 * strings and JSON. The per-element list functions work in a copy of the environment and fold the
 * copy's debug lines back into the parent trace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.expressions.engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.services.expressions
{
    public sealed class ExpressionEvaluationEnvironment : IExpressionEvaluationEnvironment,
                                                          IExpressionEvaluationEnvironmentDebugger
    {
        /// <summary>
        /// Maps a namespace prefix to the assembly searched for "prefix.Name" when a bare
        /// identifier is neither a variable nor a mapped alias.
        /// </summary>
        private readonly Dictionary<string, Assembly>                                              namespaceAssemblies;
        /// <summary>
        /// Alias-to-type table, consulted after full type names and before the namespace search.
        /// </summary>
        private readonly Dictionary<string, Type>                                                  typeMapping;
        private bool                                                                               debuggerEnabled;
        /// <summary>
        /// Source text of the expression being debugged; ReturnEvaluationResult cuts sub-expression
        /// text out of it by position.
        /// </summary>
        private string                                                                             expressionText;
        /// <summary>
        /// One "text = value" line per recorded result, in the order results were returned.
        /// </summary>
        private readonly List<string>                                                              debuggerResults;
        /// <summary>
        /// Function name to delegate; each delegate receives the calling environment and the
        /// already evaluated argument array.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> registeredFunctions;
        /// <summary>
        /// Variable name to value; it may hold null values, for example the "null" entry.
        /// </summary>
        private readonly Dictionary<string, object>                                                variableValues;

        /// <summary>
        /// Runs the full constructor chain first, which builds fresh dictionaries, the "null"
        /// variable, the default namespaces, standard variables and built-ins. It then replaces
        /// each selected dictionary with a shallow copy of the source's. Adds and removes in the
        /// copy don't reach the source, but the stored objects and delegates are shared. Copied
        /// built-in delegates still capture the instance that created them, so isVariableDefined in
        /// a copy reads the source's variable table.
        /// </summary>
        public ExpressionEvaluationEnvironment(ExpressionEvaluationEnvironment otherEnvironment,
                                               bool                            inheritNamespaceAssemblies = true,
                                               bool                            inheritRegisteredFunctions = true,
                                               bool                            inheritTypeMapping         = true,
                                               bool                            inheritVariables           = true)
            : this(otherEnvironment.Context)
        {
            if (inheritNamespaceAssemblies)
            {
                namespaceAssemblies = new Dictionary<string, Assembly>(otherEnvironment.namespaceAssemblies);
            }

            if (inheritRegisteredFunctions)
            {
                registeredFunctions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>(otherEnvironment.registeredFunctions);
            }

            if (inheritTypeMapping)
            {
                typeMapping = new Dictionary<string, Type>(otherEnvironment.typeMapping);
            }

            if (inheritVariables)
            {
                // When variables aren't inherited, the table keeps only the "null" entry and any
                // standard variables added by the chained constructor.
                variableValues = new Dictionary<string, object>(otherEnvironment.variableValues);
            }
        }

        public ExpressionEvaluationEnvironment(ServiceManager context)
            : this(context, null, null)
        {
        }

        public ExpressionEvaluationEnvironment(ServiceManager context, Dictionary<string, Type> typeMapping)
            : this(context, typeMapping, null)
        {
        }

        public ExpressionEvaluationEnvironment(ServiceManager context, Dictionary<string, Assembly> namespaceAssemblies)
            : this(context, null, namespaceAssemblies)
        {
        }

        /// <summary>
        /// Non-null dictionaries passed in are kept by reference, not copied. Defaults written
        /// below, such as the "System" namespace entry, therefore also appear in the caller's
        /// dictionary.
        /// </summary>
        public ExpressionEvaluationEnvironment(ServiceManager context, Dictionary<string, Type> typeMapping, Dictionary<string, Assembly> namespaceAssemblies)
        {
            Context     = context;
            this.typeMapping = typeMapping ?? new Dictionary<string, Type>();
            debuggerResults = new List<string>();
            registeredFunctions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>();
            variableValues = new Dictionary<string, object>();

            this.namespaceAssemblies = namespaceAssemblies ?? new Dictionary<string, Assembly>();

            // Lets an identifier spelled null resolve through the normal variable lookup to a null
            // value.
            variableValues.Add("null", null);

            // Each default namespace is added only when absent, so a caller-supplied assembly for
            // the same prefix takes precedence.
            if (!this.namespaceAssemblies.ContainsKey("System"))
            {
                this.namespaceAssemblies["System"] = typeof(string).Assembly;
            }

            if (!this.namespaceAssemblies.ContainsKey("System.IO"))
            {
                this.namespaceAssemblies["System.IO"] = typeof(Path).Assembly;
            }

            if (!this.namespaceAssemblies.ContainsKey("System.Globalization"))
            {
                this.namespaceAssemblies["System.Globalization"] = typeof(CultureInfo).Assembly;
            }

            if (!this.namespaceAssemblies.ContainsKey("System.Text"))
            {
                this.namespaceAssemblies["System.Text"] = typeof(System.Text.Encoding).Assembly;
            }

            if (!this.namespaceAssemblies.ContainsKey("System.Xml"))
            {
                this.namespaceAssemblies["System.Xml"] = typeof(System.Xml.XmlConvert).Assembly;
            }

            // With no context, or no feature registered, standard variables are skipped entirely.
            IExpressionStandardVariables standardVariables = context?.GetFeature<IExpressionStandardVariables>();

            // The nullable comparison means a missing configuration or a false value both allow
            // the merge; only an explicit true suppresses it.
            if (standardVariables != null
                && context?.GetFeature<IApplicationConfiguration>()?.GetValue("ignoreExpressionStandardVariables", false) != true)
            {
                variableValues.Merge(standardVariables.GetStandardVariables());
            }

            #region standard functions

            // The argument is already evaluated, so this tests the value, not whether a name
            // exists.
            registeredFunctions.Add("isNull",
                                    (env, parameters) => parameters[0] == null);

            // Reads the variable table of the environment that built this delegate, not the env
            // argument; in a copied environment that is the source's table.
            registeredFunctions.Add("isVariableDefined",
                                    (env, parameters) => variableValues.ContainsKey((string) parameters[0]));

            // Writes through the calling environment and returns the assigned value, so set("x",
            // 5) yields 5 and can be nested in a larger expression.
            registeredFunctions.Add("set",
                                    (environment, parameters) =>
                                    {
                                        string variableName = (string) parameters[0];

                                        environment.SetVariableValue(new ExpressionVariableData(variableName, parameters[1]));

                                        return parameters[1];
                                    });

            // Arguments are object, property name and value; only public instance properties are
            // found. The object itself is returned, so calls can be chained.
            registeredFunctions.Add("setProperty",
                                    (environment, parameters) =>
                                    {
                                        object? parentObject = parameters[0];

                                        if (parentObject == null)
                                        {
                                            throw new NullReferenceException("parentObject");
                                        }

                                        string propertyName = (string) parameters[1];

                                        if (string.IsNullOrEmpty(propertyName))
                                        {
                                            throw new NullReferenceException("No property name specified");
                                        }
                                        
                                        object? value       = parameters[2];
                                        PropertyInfo? property = parentObject.GetType()
                                                                             .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

                                        if (property==null)
                                        {
                                            throw new NullReferenceException($"Property {propertyName} does not exist at type {parentObject.GetType().FullName}");
                                        }

                                        property.SetValue(parentObject, value);

                                        return parentObject;
                                    });

            // Returns the value held before the overwrite. If the name isn't a variable, the
            // lookup may still resolve it as a type or throw KeyNotFoundException before anything
            // is written.
            registeredFunctions.Add("replace",
                                    (environment, parameters) =>
                                    {
                                        string variableName = (string) parameters[0];
                                        object oldValue     = environment.EvaluateVariableValue(variableName);

                                        environment.SetVariableValue(new ExpressionVariableData(variableName, parameters[1]));

                                        return oldValue;
                                    });

            // The first argument is a type name in the form Type.GetType accepts; the remaining
            // arguments pick the constructor by their exact runtime types.
            registeredFunctions.Add("construct",
                                    (env, parameters) =>
                                    {
                                        Type? type = Type.GetType((string) parameters[0]);

                                        if (type == null)
                                        {
                                            throw new Exception($"Unknown type {parameters[0]}");
                                        }

                                        // Each constructor argument must be non-null, because
                                        // p.GetType() is called on it to build the signature.
                                        object?[] constructorParameters = parameters.Skip(1)
                                                                                    .ToArray();

                                        ConstructorInfo? constructorInfo = type.GetConstructor(constructorParameters.Select(p => p.GetType())
                                                                                                                     .ToArray());

                                        if (constructorInfo == null)
                                        {
                                            throw new Exception($"No constructor found for type {parameters[0]} for parameter types {string.Join(",", constructorParameters.Select(p => p.GetType().Name))}");
                                        }

                                        return constructorInfo.Invoke(constructorParameters);
                                    });

            // Arguments alternate between member name and value, e.g. new("a", 1, "b", 2) gives an
            // object with a = 1 and b = 2. An odd count makes the last parameters[i + 1] go out of
            // range.
            registeredFunctions.Add("new",
                                    (env, parameters) =>
                                    {
                                        DynamicExpressionObject dynamicObject = new DynamicExpressionObject();

                                        for (int i = 0; i < parameters.Length; i += 2)
                                        {
                                            dynamicObject.SetMember((string) parameters[i], parameters[i + 1]);
                                        }

                                        return dynamicObject;
                                    });


            // Converts through the string form, so 42 becomes "42" and then 42; a value whose text
            // isn't an integer throws FormatException.
            registeredFunctions.Add("toBigInteger", (env, parameters) => BigInteger.Parse(parameters[0].ToString()));
                                    
            // Copies any enumerable into a List<object>; a string enumerates as its chars. split
            // and join cast their list argument to List<object>, which this produces.
            registeredFunctions.Add("toList", (env, parameters) => ((IEnumerable) parameters[0]).Cast<object>().ToList());
            // Arguments are an element type name and a list, e.g. toTypedArray("System.Int32",
            // [1L, 2L]) gives int[] { 1, 2 }. Each element goes through Convert.ChangeType, so it
            // must be convertible to that type.
            registeredFunctions.Add("toTypedArray",
                                    (env, parameters) =>
                                    {
                                        Type arrayType        = Type.GetType((string) parameters[0]);
                                        Type typedArrayType   = arrayType.MakeArrayType();
                                        IList elements        = (IList) parameters[1];
                                        Array typedArray      = (Array) Activator.CreateInstance(typedArrayType, elements.Count);

                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            typedArray.SetValue(Convert.ChangeType(elements[i], arrayType), i);
                                        }

                                        return typedArray;
                                    });
            // An optional second argument of true selects indented output; with one argument the
            // JSON is compact.
            registeredFunctions.Add("jsonSerialize", (env, parameters) =>
                                                                     JsonConvert.SerializeObject(parameters[0],
                                                                                                 parameters.Length == 2 && (bool) parameters[1]
                                                                                                     ? Formatting.Indented
                                                                                                     : Formatting.None));
            // Deserializes without a target type, so the result is a Json.NET token such as
            // JObject, JArray or JValue.
            registeredFunctions.Add("jsonDeserialize", (env, parameters) =>
                                                                       JsonConvert
                                                                           .DeserializeObject((string) parameters[0]));
            // Dictionaries return null for a missing key instead of throwing. JTokens use their
            // own indexer. Anything else is treated as an IList whose index must be a boxed int,
            // because the unboxing cast rejects long or double.
            registeredFunctions.Add("getAt",
                                    (env, parameters) =>
                                    {
                                        if (parameters[0] is IDictionary dictionary)
                                        {
                                            return dictionary.Contains(parameters[1]) ? dictionary[parameters[1]] : null;
                                        }

                                        if (parameters[0] is JToken jToken)
                                        {
                                            return jToken[parameters[1]];
                                        }

                                        return ((IList) parameters[0])[(int) parameters[1]];
                                    });
            // Reverses a copy, so the source list keeps its order.
            registeredFunctions.Add("reverse",
                                    (env, parameters) =>
                                    {
                                        List<object> list = ((IList) parameters[0]).Cast<object>().ToList();

                                        list.Reverse();
                                        return list;
                                    });
            // The count must be a boxed int; Skip with a count beyond the length returns an empty
            // list rather than throwing.
            registeredFunctions.Add("skip",
                                    (env, parameters) =>
                                        ((IEnumerable) parameters[0]).Cast<object>().Skip((int) parameters[1]).ToList());
            registeredFunctions.Add("take",
                                    (env, parameters) =>
                                        ((IEnumerable) parameters[0]).Cast<object>().Take((int) parameters[1]).ToList());
            // First and Last throw InvalidOperationException on an empty sequence.
            registeredFunctions.Add("first",
                                    (env, parameters) =>
                                        ((IEnumerable) parameters[0]).Cast<object>().First());
            registeredFunctions.Add("last",
                                    (env, parameters) =>
                                        ((IEnumerable) parameters[0]).Cast<object>().Last());
            // Both union and distinct compare elements with default equality and keep first-seen
            // order.
            registeredFunctions.Add("union", (env, parameters) =>
        ((IEnumerable) parameters[0]).Cast<object>().Union(((IEnumerable) parameters[1]).Cast<object>()).ToList());
            registeredFunctions.Add("distinct",
                                    (env, parameters) =>
                                        ((IEnumerable) parameters[0])
                                       .Cast<object>().Distinct().ToList());
            // split("a,,b", [","]) gives ["a", "", "b"]; with a third argument of true, empty
            // entries are dropped, giving ["a", "b"]. The separators must arrive as a List<object>
            // of strings.
            registeredFunctions.Add("split",
                (env, parameters) =>
                {
                    string str = (string) parameters[0];
                    string[] separator = ((List<object>) parameters[1]).Cast<string>().ToArray();
                    StringSplitOptions stringSplitOptions = parameters.Length > 2 && (bool) parameters[2]
                        ? StringSplitOptions.RemoveEmptyEntries
                        : StringSplitOptions.None;

                    return str.Split(separator, stringSplitOptions).ToList<object>();
                });
            // Each element is turned into text with ToString, so join(", ", [1, 2]) gives "1, 2".
            registeredFunctions.Add("join", (env, parameters) =>
                string.Join((string) parameters[0],
                    ((List<object>) parameters[1]).Select(elem => elem.ToString())));
            registeredFunctions.Add("getCulture",
                                    (env, parameters) => new CultureInfo((string) parameters[0]));
            // A new case-insensitive regex is built on every call. ECMAScript mode restricts the
            // pattern to ECMAScript-compatible behaviour.
            registeredFunctions.Add("regex",
                                    (env, parameters) =>
                                        new Regex((string) parameters[0],
                                                  RegexOptions.IgnoreCase
                                                  | RegexOptions.ECMAScript).IsMatch((string) parameters[1]));
            // Sums the decimal digits of the absolute value: 1234 gives 1 + 2 + 3 + 4 = 10, -507
            // gives 12, and 0 gives 0. Math.Abs throws OverflowException for long.MinValue.
            registeredFunctions.Add("checksum",
                                    (env, parameters) =>
                                    {
                                        long value = Math.Abs(Convert.ToInt64(parameters[0]));
                                        int checkSum = 0;

                                        for (; value > 0; value /= 10)
                                        {
                                            checkSum += (int) (value % 10);
                                        }

                                        return checkSum;
                                    });
            // The second argument is an Expression object, not a value, so it can be evaluated
            // again for each element.
            registeredFunctions.Add("any",
                                    (env, parameters) =>
                                    {
                                        List<object> elements = ((IList) parameters[0]).Cast<object>().ToList();
                                        Expression   testExpression = (Expression) parameters[1];
                                        // The loop works in a full copy of the calling
                                        // environment, so per-element variables and any set calls
                                        // inside the test stay in the copy. A fresh environment on
                                        // the same Context is used when the caller is another
                                        // implementation.
                                        ExpressionEvaluationEnvironment
                                            localEnv = new ExpressionEvaluationEnvironment
                                            (env as ExpressionEvaluationEnvironment
                                             ?? new ExpressionEvaluationEnvironment(Context), true, true, true, true);

                                        // The copy restarts debugging with the same source text,
                                        // so expression positions cut the right substrings.
                                        if (debuggerEnabled)
                                        {
                                            localEnv.StartDebugging(expressionText);
                                        }

                                        // Each pass exposes the element as listElementValue and
                                        // its zero-based position as listElementIndex to the test
                                        // expression.
                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementIndex",
                                                                           i));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementValue",
                                                                           elements[i]));

                                            // Stops at the first element whose test is true; an
                                            // empty list yields false.
                                            if (testExpression.EvaluateBoolValue(
                                                                    localEnv))
                                            {
                                                return true;
                                            }

                                            // Moves the copy's trace lines into this instance's
                                            // list and clears them, so each line appears once.
                                            // This uses the debug state of the instance that
                                            // created the delegate.
                                            if (debuggerEnabled)
                                            {
                                                debuggerResults.AddRange(localEnv.debuggerResults);
                                                localEnv.debuggerResults.Clear();
                                            }
                                        }

                                        return false;
                                    });
            // Arguments are list, seed value and an Expression that sees accumulate,
            // listElementIndex and listElementValue. aggregate([1, 2, 3], 0, accumulate +
            // listElementValue) goes 0+1=1, 1+2=3, 3+3=6 and returns 6. An empty list returns the
            // seed.
            registeredFunctions.Add("aggregate",
                                    (env, parameters) =>
                                    {
                                        List<object> elements = ((IList) parameters[0]).Cast<object>().ToList();
                                        object       initialValue = parameters[1];
                                        Expression   aggregateExpression = (Expression) parameters[2];
                                        ExpressionEvaluationEnvironment
                                            localEnv = new ExpressionEvaluationEnvironment
                                            (env as ExpressionEvaluationEnvironment
                                             ?? new ExpressionEvaluationEnvironment(Context), true, true, true, true);

                                        if (debuggerEnabled)
                                        {
                                            localEnv.StartDebugging(expressionText);
                                        }

                                        object accumulate = initialValue;

                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("accumulate",
                                                                           accumulate));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementIndex",
                                                                           i));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementValue",
                                                                           elements[i]));
                                            // The value of the expression becomes the next
                                            // accumulate; the variable is written again at the top
                                            // of each pass.
                                            accumulate = aggregateExpression.EvaluateValue(localEnv);

                                            if (debuggerEnabled)
                                            {
                                                debuggerResults.AddRange(localEnv.debuggerResults);
                                                localEnv.debuggerResults.Clear();
                                            }
                                        }

                                        return accumulate;
                                    });
            // Maps each element to the value of the expression into a new list of the same length;
            // a null list yields null instead of throwing.
            registeredFunctions.Add("select",
                                    (env, parameters) =>
                                    {
                                        if (parameters[0] == null)
                                        {
                                            return null;
                                        }

                                        List<object> elements = ((IList) parameters[0]).Cast<object>().ToList();
                                        Expression   selectExpression = (Expression) parameters[1];
                                        ExpressionEvaluationEnvironment
                                            localEnv = new ExpressionEvaluationEnvironment
                                            (env as ExpressionEvaluationEnvironment
                                             ?? new ExpressionEvaluationEnvironment(Context), true, true, true, true);

                                        if (debuggerEnabled)
                                        {
                                            localEnv.StartDebugging(expressionText);
                                        }

                                        List<object> result = new List<object>();

                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementIndex",
                                                                           i));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementValue",
                                                                           elements[i]));
                                            result.Add(selectExpression.EvaluateValue(localEnv));

                                            if (debuggerEnabled)
                                            {
                                                debuggerResults.AddRange(localEnv.debuggerResults);
                                                localEnv.debuggerResults.Clear();
                                            }
                                        }

                                        return result;
                                    });
            // Keeps, in their original order, the elements for which the expression evaluates to
            // true; a null list yields null.
            registeredFunctions.Add("where",
                                    (env, parameters) =>
                                    {
                                        if (parameters[0] == null)
                                        {
                                            return null;
                                        }

                                        List<object> elements        = ((IList) parameters[0]).Cast<object>().ToList();
                                        Expression   restrictionExpression = (Expression) parameters[1];
                                        ExpressionEvaluationEnvironment
                                            localEnv = new ExpressionEvaluationEnvironment
                                            (env as ExpressionEvaluationEnvironment
                                             ?? new ExpressionEvaluationEnvironment(Context), true, true, true, true);

                                        if (debuggerEnabled)
                                        {
                                            localEnv.StartDebugging(expressionText);
                                        }

                                        List<object> result = new List<object>();

                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementIndex",
                                                                           i));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementValue",
                                                                           elements[i]));

                                            if (restrictionExpression.EvaluateBoolValue(localEnv))
                                            {
                                                result.Add(elements[i]);
                                            }

                                            if (debuggerEnabled)
                                            {
                                                debuggerResults.AddRange(localEnv.debuggerResults);
                                                localEnv.debuggerResults.Clear();
                                            }
                                        }

                                        return result;
                                    });
            // Returns the first element whose expression is true, or null when none matches or the
            // list is null. A null result can't tell "no match" from a matching null element.
            registeredFunctions.Add("find",
                                    (env, parameters) =>
                                    {
                                        if (parameters[0] == null)
                                        {
                                            return null;
                                        }

                                        List<object> elements        = ((IList) parameters[0]).Cast<object>().ToList();
                                        Expression   restrictionExpression = (Expression) parameters[1];
                                        ExpressionEvaluationEnvironment
                                            localEnv = new ExpressionEvaluationEnvironment
                                            (env as ExpressionEvaluationEnvironment
                                             ?? new ExpressionEvaluationEnvironment(Context), true, true, true, true);

                                        if (debuggerEnabled)
                                        {
                                            localEnv.StartDebugging(expressionText);
                                        }

                                        object? result = null;

                                        for (int i = 0; i < elements.Count; i++)
                                        {
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementIndex",
                                                                           i));
                                            localEnv.SetVariableValue(
                                                                      new ExpressionVariableData("listElementValue",
                                                                           elements[i]));

                                            if (restrictionExpression.EvaluateBoolValue(localEnv))
                                            {
                                                result = elements[i];
                                                break;
                                            }

                                            if (debuggerEnabled)
                                            {
                                                debuggerResults.AddRange(localEnv.debuggerResults);
                                                localEnv.debuggerResults.Clear();
                                            }
                                        }

                                        return result;
                                    });

            #endregion
        }

        /// <summary>
        /// The service manager given at construction; it may be null, as the constructor's
        /// null-conditional calls allow. Copies and fallback environments reuse it.
        /// </summary>
        public ServiceManager Context { get; }

        /// <summary>
        /// Returns a snapshot array, so later variable changes don't alter it.
        /// </summary>
        public string[] GetVariableNames()
        {
            return variableValues.Keys.ToArray();
        }

        /// <summary>
        /// Resolution order: a defined variable first, then a full type name through Type.GetType,
        /// then the typeMapping alias, then each namespace prefix. "Path", for example, is found as
        /// System.IO.Path in the assembly registered for "System.IO". A name that nothing resolves
        /// throws KeyNotFoundException.
        /// </summary>
        public object? EvaluateVariableValue(string variableName)
        {
            if (variableValues.TryGetValue(variableName, out object? value))
            {
                // Primitive JSON values are unwrapped to their plain .NET value; other JTokens are
                // returned as they are.
                return value is JValue jValue ? jValue.Value : value;
            }

            Type? type = Type.GetType(variableName, false);

            if (type == null)
            {
                if (typeMapping.TryGetValue(variableName, out type))
                {
                    return type;
                }

                // Namespaces are tried in dictionary enumeration order, and the first assembly
                // that knows "namespace.name" wins.
                foreach (string ns in namespaceAssemblies.Keys)
                {
                    type = namespaceAssemblies[ns]
                        .GetType(ns + "." + variableName, false);

                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            else
            {
                return type;
            }

            throw new KeyNotFoundException(variableName);
        }

        /// <summary>
        /// Passes this environment as the first delegate argument; an unregistered name throws.
        /// </summary>
        public object? EvaluateFunctionValue(Expression expression, string functionName, object?[] parameterValues)
        {
            if (registeredFunctions.TryGetValue(functionName, out Func<IExpressionEvaluationEnvironment, object[], object> funcValue))
            {
                return funcValue(this, parameterValues);
            }

            throw new Exception($"Function {functionName} unknown!");
        }

        /// <summary>
        /// Passes the result through unchanged; only while debugging does it also record a line.
        /// </summary>
        public object? ReturnEvaluationResult(Expression expression, object? result)
        {
            if (debuggerEnabled)
            {
                string strResult = convertToString(result);

                // With the text "a + b" and a node spanning positions 0 to 5 that yields 3, this
                // records "a + b = 3". The positions must lie within the text passed to
                // StartDebugging.
                string prot = expressionText.Substring(expression.StartPosition, expression.EndPosition - expression.StartPosition) + @" = " + strResult;

                debuggerResults.Add(prot);
            }

            return result;
        }

        /// <summary>
        /// Adds the variable or overwrites an existing one of the same name.
        /// </summary>
        public void SetVariableValue(ExpressionVariableData variableValue)
        {
            variableValues[variableValue.Name] = variableValue.Value;
        }

        /// <summary>
        /// Clears earlier results, so each debugging run starts with an empty trace.
        /// </summary>
        public void StartDebugging(string expressionText)
        {
            debuggerResults.Clear();
            debuggerEnabled = true;
            this.expressionText = expressionText;
        }

        /// <summary>
        /// Returns a copy, so callers can't change the recorded trace.
        /// </summary>
        public string[] GetDebugResults()
        {
            return debuggerResults.ToArray();
        }

        /// <summary>
        /// Only stops recording; results stay readable through GetDebugResults until the next
        /// StartDebugging.
        /// </summary>
        public void StopDebugging()
        {
            debuggerEnabled = false;
        }

        /// <summary>
        /// Removing a name that isn't defined does nothing.
        /// </summary>
        public void RemoveVariable(string variableName)
        {
            variableValues.Remove(variableName);
        }

        /// <summary>
        /// Adds or replaces a function by name, which also allows overriding a built-in.
        /// </summary>
        public void RegisterFunction(string functionName, Func<IExpressionEvaluationEnvironment, object[], object> function)
        {
            registeredFunctions[functionName] = function;
        }

        /// <summary>
        /// Formats values for debug lines; lists are expanded recursively.
        /// </summary>
        private string convertToString(object? value, int recursionDepth = 0)
        {
            // Depth beyond 10 returns a marker instead of recursing, which bounds nested or
            // self-containing collections.
            if (recursionDepth > 10)
            {
                return "<<max. recursion depth reached!>>";
            }

            if (value == null)
            {
                return "<null>";
            }

            // Strings are enumerable as chars and are excluded here, so they print as text, not as
            // a char list.
            if (!(value is string)
                && value is IEnumerable enumerable)
            {
                StringBuilder arrayBuilder  = new StringBuilder();
                int           elementsCount = 0;

                foreach (object obj in enumerable)
                {
                    arrayBuilder.AppendFormat("{0}{1}", elementsCount > 0
                                                  ? ", "
                                                  : string.Empty,
                                              convertToString(obj, recursionDepth + 1));
                    elementsCount++;
                }

                // [1, "a", null] prints as "Count = 3 (1, a, <null>)"; an empty collection prints
                // just "Count = 0".
                return string.Format("Count = {0}{1}",
                                     elementsCount,
                                     arrayBuilder.Length > 0
                                         ? $" ({arrayBuilder.ToString()})"
                                         : string.Empty);
            }
            
            // A row prints each column as type, name and value, e.g. "(Int32 Id = 5, String Name =
            // x)".
            if (value is DataRow dataRow)
            {
                StringBuilder rowBuilder = new StringBuilder();

                for (int columnIndex = 0; columnIndex < dataRow.Table.Columns.Count; columnIndex++)
                {
                    if (columnIndex > 0)
                    {
                        rowBuilder.Append(", ");
                    }

                    rowBuilder.AppendFormat("{0} {1} = {2}", dataRow.Table.Columns[columnIndex].DataType.Name, dataRow.Table.Columns[columnIndex].ColumnName,
                                            dataRow[columnIndex]);
                }

                return "(" + rowBuilder + ")";
            }

            // Any other value uses its own ToString.
            return value.ToString();
        }
    }
}
