/*
 * Validates tool configurations against their tool definitions, turns them into task pipeline
 * inputs, and sets up system entry points for scans. ValidateToolConfiguration first reads every
 * parameter value along its Path, falling back to its default, and loads all of them into an
 * expression environment. It then checks only the visible, enabled parameters through the type,
 * range, list, URI and account helpers, choosing a helper by DataType. BuildTaskPipelineContext
 * calls that validation before it builds input variables with GetToolInputVariables, so invalid
 * input never reaches a pipeline. The entry-point helpers look up or add credentials and systems
 * in storage and return the new entry point's id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.suite.core.data;
using welvanix.suite.core.interfaces;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.RegularExpressions;

namespace welvanix.suite.core.services.toolHandlers
{
    /// <summary>
    /// Implements a base tool handler.
    /// </summary>
    public abstract class ToolHandlerServiceBase : Service, IToolHandler
    {
        /// <summary>
        /// Alternation of property names handed to the directory entry point as
        /// PropertyNameRegexPattern; only dc, cn and sn are anchored with ^ and $, so every other
        /// alternative also matches names that merely contain it, for example "member" also matches
        /// "memberOf".
        /// </summary>
        private readonly string propertyNameRegexPattern = $"^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId";

        /// <summary>
        /// The protected fields below are marked for injection by the service framework at the run
        /// level named in each attribute; derived handlers and the helpers in this class use them
        /// directly and assume they are set.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        protected IClone clone;
        [InjectedService(RunLevel.Load)]
        protected IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Load)]
        protected IExpressionEvaluator expressionEvaluator;
        [InjectedService(RunLevel.Load)]
        protected IEnvironment environment;
        [InjectedService(RunLevel.Load)]
        protected ICommandLine commandLine;
        [InjectedService(RunLevel.Load)]
        protected ILanguageStrings languageStrings;
        [InjectedService(RunLevel.Startup)]
        protected ICredentialStorage credentialStorage;
        [InjectedService(RunLevel.Load)]
        protected ICertificates certificates;
        [InjectedService(RunLevel.Load)]
        protected IAccountReferenceResolver accountReferenceResolver;
        [InjectedService(RunLevel.Load)]
        protected IWellKnownAccountDetector wellKnownAccountDetector;

        [InjectedService(RunLevel.Load)]
        protected IAccountCache accountCache;
        [InjectedService(RunLevel.Startup)]
        protected IAccountStorage accountStorage;
        [InjectedService(RunLevel.Startup)]
        protected IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Load)]
        protected IAccountReferenceUtility accountReferenceUtility;

        [InjectedService(RunLevel.Load)]
        protected IObjectSerializer objectSerializer;
        /// <summary>
        /// Unlike the other fields, this one is marked for RunLevel.Register; Register below calls
        /// it.
        /// </summary>
        [InjectedService(RunLevel.Register)]
        protected IToolManager toolManager;

        [InjectedService(RunLevel.Load)]
        protected ICurrentTime currentTime;

        [InjectedService(RunLevel.Startup)]
        protected ISystemStorage systemStorage;
        [InjectedService(RunLevel.Load)]
        protected IClaimCache claimCache;
        [InjectedService(RunLevel.Startup)]
        protected ITechnologyConnectorRegistry technologyConnectorRegistry;

        /// <summary>
        /// Gets the unique identifier of the tool handler.
        /// </summary>
        public abstract string ToolId { get; }

        /// <summary>
        /// Gets the tool configuration defined by command line parameters
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <returns>Tool configuration</returns>
        public abstract object GetToolConfigurationFromCommandLineParameters(ToolDefinitionData toolDefinition);

        /// <summary>
        /// Registers the service and the tool handler at the tool manager.
        /// </summary>
        protected override void Register()
        {
            // The base registration runs first, so the service is set up before the tool manager
            // sees this handler.
            base.Register();

            // Makes this handler known to the tool manager, which can then find it by ToolId.
            toolManager.Register(this);
        }

        /// <summary>
        /// Validates resource entry points.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="resourceEntryPointIds">List of resource entry point IDs</param>
        /// <param name="uri">Resource entry point uri to be added to the list of resource entry point IDs</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateResourceEntryPoints(string parameterId, int[] resourceEntryPointIds, string uri)
        {
            // A null id array means no stored entry points were chosen, so the raw uri is checked
            // in its place; an empty array means the caller chose entry points but left the list
            // empty, which is an error (language string 218).
            if (resourceEntryPointIds == null)
            {
                return validateUri(parameterId, uri);
            }
            else if (resourceEntryPointIds.Length == 0)
            {
                // The three-argument constructor, with a language string in last place, builds an
                // error result; the long form with false and null flags elsewhere builds a result
                // with no error.
                return new ToolConfigurationParameterValidationResultData(parameterId, resourceEntryPointIds,
                    218.ToLanguageString());
            }

            // Any non-empty id array is accepted as it is; the ids are not looked up here.
            return new ToolConfigurationParameterValidationResultData(parameterId, resourceEntryPointIds, false, null, false, null, false, null, false, null);
        }

        private ToolConfigurationParameterValidationResultData validateUri(string parameterId, string uri)
        {
            // Null or empty uri fails before any shape test is made, so the index checks below
            // never see a short string.
            if (string.IsNullOrEmpty(uri))
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, uri,
                    200.ToLanguageString());
            }
            if (uri.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, uri, false, null, false, null, false, null, false, null);
            }
            // Accepts a local drive path such as "C:\Data": letter, colon and backslash in the
            // first three places, and no second colon from index 3 on, so "C:\a:b" is rejected by
            // this branch.
            if (uri.Length > 2 && uri[1] == ':' && char.IsLetter(uri[0]) && uri[2] == '\\' && uri.IndexOf(':', 3) < 0)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, uri, false, null, false, null, false, null, false, null);
            }
            else if (uri.Length > 4 && uri[0] == '\\' && uri[1] == '\\' && uri.IndexOf('\\', 2) > 3)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, uri, false, null, false, null, false, null, false, null);
            }
            else if (uri.Length > 4 && uri[0] == '\\' && uri[1] == '\\')
            {
                // Any other string of more than four characters that starts with two backslashes
                // is also accepted, for example "\\server" with no share part.
                return new ToolConfigurationParameterValidationResultData(parameterId, uri, false, null, false, null, false, null, false, null);
            }
            else
            {
                // Strings matching none of the shapes above, for example a relative path, fail
                // with language string 201.
                return new ToolConfigurationParameterValidationResultData(parameterId, uri,
                    201.ToLanguageString());
            }
        }

        /// <summary>
        /// Gets the tool configuration parameter definitions.
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <returns>Tool configuration parameter definitions</returns>
        public virtual ToolConfigurationParameterDefinitionData[] GetConfigurationParameterDefinitions(ToolDefinitionData toolDefinition)
        {
            return toolDefinition.ConfigurationParameterDefinitions;
        }

        /// <summary>
        /// Gets the tool configuration parameter group definitions.
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <returns>Tool configuration parameter group definitions</returns>
        public virtual ToolConfigurationParameterGroupDefinitionData[] GetConfigurationParameterGroupDefinitions(ToolDefinitionData toolDefinition)
        {
            return toolDefinition.ConfigurationParameterGroupDefinitions;
        }

        /// <summary>
        /// Validates the tool configuration.
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <param name="currentToolConfiguration">Current tool configuration</param>
        /// <returns>Validation result</returns>
        public virtual ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, object currentToolConfiguration)
        {
            // Holds each result a helper returned, including results without an error; HasError is
            // checked only at the end.
            var errors = new List<ToolConfigurationParameterValidationResultData>();
            var variables = new Dictionary<string, dynamic>();
            // The environment is filled with every parameter before any expression runs, so a
            // visibility or enabled expression can refer to a parameter declared after it.
            var expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(ServiceManager);

            foreach (var parameterDefinition in toolDefinition.ConfigurationParameterDefinitions)
            {
                // Walks the configuration one Path segment at a time through dynamic indexing; if
                // a segment is missing, the null ends the walk and the default is used below.
                dynamic value = currentToolConfiguration;
                foreach (string part in parameterDefinition.Path)
                {
                    value = value[part];
                    if (value == null)
                    {
                        break;
                    }
                }

                // A missing or null value becomes DefaultValue, so every later check sees the same
                // value as the expression environment.
                variables[parameterDefinition.VariableName] = value ?? parameterDefinition.DefaultValue;
                expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData(parameterDefinition.VariableName, variables[parameterDefinition.VariableName]));
            }

            // Second pass: only parameters whose expressions allow them are checked; a hidden or
            // disabled parameter is skipped even if its value is invalid.
            foreach (var parameterDefinition in toolDefinition.ConfigurationParameterDefinitions)
            {
                // An empty expression counts as true, so parameters with no visibility rule are
                // always checked.
                if (string.IsNullOrEmpty(parameterDefinition.IsVisibleExpression) || expressionEvaluator.Evaluate<bool>(parameterDefinition.IsVisibleExpression, expressionEvaluationEnvironment))
                {
                    if (string.IsNullOrEmpty(parameterDefinition.IsEnabledExpression) || expressionEvaluator.Evaluate<bool>(parameterDefinition.IsEnabledExpression, expressionEvaluationEnvironment))
                    {
                        ToolConfigurationParameterValidationResultData result = null;
                        // DataType chooses the checks; each case first confirms the raw value with
                        // ValidateType and runs the more specific check only when that returned
                        // null, so the casts inside never see a value of the wrong type.
                        switch (parameterDefinition.DataType)
                        {
                            // Types 0 and 4 need only a value that converts to bool; no range or
                            // content check follows.
                            case 0:
                            case 4:
                                result = ValidateType<bool>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                break;
                            case 1:
                                result = ValidateType<int>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                // The cast to int is safe here because ValidateType already
                                // confirmed the conversion; the bounds come from MinNumberValue
                                // and MaxNumberValue.
                                if (result is null)
                                {
                                    result = ValidateNumberValue<int>(parameterDefinition.Id, parameterDefinition.MinNumberValue, parameterDefinition.MaxNumberValue,
                                        (int)variables[parameterDefinition.VariableName]);
                                }
                                break;
                            case 2:
                                result = ValidateType<float>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    result = ValidateNumberValue<float>(parameterDefinition.Id, parameterDefinition.MinNumberValue, parameterDefinition.MaxNumberValue,
                                        (float)variables[parameterDefinition.VariableName]);
                                }
                                break;
                            case 3:
                                result = ValidateType<string>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    // Null has been ruled out by ValidateType, so
                                    // ValidateStringValue can read Length without a null test.
                                    var stringValue = (string)variables[parameterDefinition.VariableName];
                                    result = ValidateStringValue(parameterDefinition.Id, parameterDefinition.MinStringLength, parameterDefinition.MaxStringLength,
                                        parameterDefinition.StringValueRegEx, stringValue);
                                }
                                break;
                            case 5:
                                result = ValidateType<string>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var stringValue = (string)variables[parameterDefinition.VariableName];
                                    result = ValidateCultureNameValue(parameterDefinition.Id, stringValue);
                                }
                                break;
                            case 10:
                                result = ValidateType<IList>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var listValue = (IList)variables[parameterDefinition.VariableName];
                                    // Type 10 lists must hold items that convert to int and have a
                                    // count within MinListLength and MaxListLength.
                                    result = ValidateListValue<int>(parameterDefinition.Id, parameterDefinition.MinListLength, parameterDefinition.MaxListLength, listValue);
                                }
                                break;
                            case 21:
                            case 22:
                                result = ValidateType<string>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    string stringValue = (string)variables[parameterDefinition.VariableName];
                                    result = ValidateUri(
                                        parameterDefinition.Id,
                                        parameterDefinition.TechnologyIds,
                                        stringValue);
                                }
                                break;
                            case 101:
                                result = ValidateType<string>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var stringValue = (string)variables[parameterDefinition.VariableName];
                                    result = ValidateAccountName(parameterDefinition.Id, stringValue);
                                }
                                break;
                            case 110:
                                result = ValidateType<IList>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var listValue = (IList)variables[parameterDefinition.VariableName];
                                    result = ValidateListValue<string>(parameterDefinition.Id, parameterDefinition.MinListLength, parameterDefinition.MaxListLength, listValue);
                                    if (result is null)
                                    {
                                        string[] stringListValue = listValue.Convert<string[]>();
                                        // The list is checked as account references with no
                                        // default reference, so the first two arguments and the
                                        // default-account string id 0 are never used; reference
                                        // types fall back to { 1, 2 } when the definition gives
                                        // none, and an empty list is allowed only when
                                        // MinListLength is 0.
                                        result = ValidateAccountReferenceList(
                                            null,
                                            null,
                                            parameterDefinition.Id, stringListValue, parameterDefinition.AccountReferenceTypes ?? new int[] { 1, 2 },
                                            parameterDefinition.MinListLength == 0,
                                            0,
                                            2014);
                                    }
                                }
                                break;
                            case 301:
                                result = ValidateType<IList>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var listValue = (IList)variables[parameterDefinition.VariableName];
                                    result = ValidateListValue<int>(parameterDefinition.Id, parameterDefinition.MinListLength, parameterDefinition.MaxListLength, listValue);
                                    if (result is null)
                                    {
                                        int[] intListValue = listValue.Convert<int[]>();
                                        // Passes a null uri, so only the presence and length of
                                        // the id list matter; the list was already shown to be
                                        // non-null and convertible to int.
                                        result = ValidateResourceEntryPoints(
                                            parameterDefinition.Id,
                                            intListValue,
                                            null);
                                    }
                                }
                                break;
                            case 302:
                                result = ValidateType<IList>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var listValue = (IList)variables[parameterDefinition.VariableName];
                                    // Types 302 and 401 only check length and that each item
                                    // converts to ResourceData or AccessControlListEntryData; the
                                    // item contents are not validated.
                                    result = ValidateListValue<ResourceData>(parameterDefinition.Id, parameterDefinition.MinListLength, parameterDefinition.MaxListLength, listValue);
                                }
                                break;
                            case 401:
                                result = ValidateType<IList>(parameterDefinition.Id, variables[parameterDefinition.VariableName]);
                                if (result is null)
                                {
                                    var listValue = (IList)variables[parameterDefinition.VariableName];
                                    result = ValidateListValue<AccessControlListEntryData>(parameterDefinition.Id, parameterDefinition.MinListLength, parameterDefinition.MaxListLength, listValue);
                                }
                                break;
                            default:
                                break;
                        }

                        // Any unknown DataType leaves result null, so nothing is recorded for it
                        // and it cannot cause an error.
                        if (result is not null)
                        {
                            errors.Add(result);
                        }
                    }
                }
            }

            // HasErrors is true only if a recorded result has HasError set; a result such as the
            // account preview from ValidateAccountReferenceList is returned to the caller but does
            // not mark the configuration invalid.
            return new ToolConfigurationValidationResultData() { HasErrors = errors.Any(tcpvr => tcpvr.HasError), ParameterValidationsResults = errors.ToArray() };
        }

        /// <summary>
        /// Builds a task pipeline context for the tool.
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <param name="userId">User ID of the current job owner</param>
        /// <param name="toolConfiguration">Tool configuration</param>
        /// <returns>Task pipeline context</returns>
        public virtual ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, dynamic toolConfiguration)
        {
            // Validation runs again here so that a caller cannot build a pipeline from a
            // configuration that was never checked.
            ToolConfigurationValidationResultData validationResult = ValidateToolConfiguration(toolDefinition, toolConfiguration);
            if (validationResult.HasErrors)
            {
                // The exception text joins the messages of the failing parameters with newlines;
                // results without an error are left out.
                throw new Exception($"Failed to build task pipeline context: {string.Join(Environment.NewLine, validationResult.ParameterValidationsResults.Where(pvr => pvr.HasError).Select(pvr => pvr.ErrorMessage))}");
            }
            else
            {
                // The pipeline definition is taken from the tool definition as it is; only the
                // input variables depend on the configuration.
                return new ToolTaskPipelineContextData()
                {
                    TaskPipelineDefinition = toolDefinition.TaskPipelineDefinition,
                    InputVariables = GetToolInputVariables(toolDefinition, userId, toolConfiguration)
                };
            }
        }

        /// <summary>
        /// Gets the tool input variables.
        /// </summary>
        /// <param name="toolDefinition">Tool definition</param>
        /// <param name="userId">User ID of the current job owner</param>
        /// <param name="toolConfiguration">Tool configuration</param>
        /// <returns>Tool input variables</returns>
        protected Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition, int userId, dynamic toolConfiguration)
        {
            // CurrentUserId is set first, so a parameter whose Path is just "CurrentUserId" would
            // overwrite it.
            Dictionary<string, object> inputVariables = new Dictionary<string, object>() { { "CurrentUserId", userId } };
            foreach (var parameterDefinition in toolDefinition.ConfigurationParameterDefinitions)
            {
                // Reads the value the same way as ValidateToolConfiguration, so inputs match what
                // was validated; Path must hold at least one segment here, since First() throws on
                // an empty array.
                var value = toolConfiguration;
                foreach (string part in parameterDefinition.Path)
                {
                    value = value[part];
                    if (value == null)
                    {
                        break;
                    }
                }

                // Defaults are filled in only for a missing or null value; a present but empty
                // value is kept.
                if (value == null)
                {
                    value = parameterDefinition.DefaultValue;
                }

                // Multi-segment paths rebuild the nesting as JObjects under the first segment, so
                // parameters sharing a prefix end up in one object. Example: paths
                // ["scan","depth"] and ["scan","opts","deep"] give inputVariables["scan"] = {
                // depth: ..., opts: { deep: ... } }.
                if (parameterDefinition.Path.Length > 1)
                {
                    // Reuses the object already stored under the first segment by an earlier
                    // parameter, so this parameter merges into it instead of replacing it.
                    object root = inputVariables.TryGetValue(parameterDefinition.Path.First(), out var v) ? v : new Newtonsoft.Json.Linq.JObject();
                    dynamic item = root;
                    // Creates each middle level as a new JObject only when it is missing; the
                    // first and last segments are handled outside this loop.
                    for (int index = 1; index < parameterDefinition.Path.Length - 1; index++)
                    {
                        item[parameterDefinition.Path[index]] = item[parameterDefinition.Path[index]] ?? new Newtonsoft.Json.Linq.JObject();
                        item = item[parameterDefinition.Path[index]];
                    }

                    // The last segment holds the value itself; with a two-segment path the loop
                    // body never runs and the value goes straight onto the root object.
                    item[parameterDefinition.Path.Last()] = value;
                    inputVariables[parameterDefinition.Path.First()] = root;
                }
                else
                {
                    // A single-segment path maps the value directly to that input name.
                    inputVariables[parameterDefinition.Path.First()] = value;
                }
            }

            return inputVariables;
        }

        /// <summary>
        /// Validates that a value can be used as a value of the given type.
        /// </summary>
        /// <typeparam name="TType">Value type</typeparam>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="parameterValue">Parameter value</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateType<TType>(string parameterId, dynamic parameterValue)
        {
            // Null is rejected at once, so nullable targets never reach the INullable test below.
            if (parameterValue == null)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, null, 2015.ToLanguageString());
            }

            // Unwraps a Json.NET JValue to its plain value, so a JSON number or string is compared
            // by its .NET type.
            if (parameterValue is JValue jValue)
            {
                parameterValue = jValue.Value;
            }

            // An exact type match, or a subclass or interface match such as a JArray for IList,
            // passes with no conversion.
            if (parameterValue is TType)
            {
                return null;
            }

            if (parameterValue == null && typeof(TType).GetInterfaces().Contains(typeof(INullable)))
            {
                return null;
            }

            TType result = default(TType);
            // A conversion counts only if the value serializes to the same JSON before and after,
            // so lossy or type-changing conversions fail. Example: the string "5" as int
            // serializes to "\"5\"" against "5" and is rejected; 3.5 converted to int would give
            // "3" against "3.5" and is rejected.
            if (parameterValue != null && ((object)parameterValue).TryConvert<TType>(out result) && result != null && JsonConvert.SerializeObject(parameterValue) == JsonConvert.SerializeObject(result))
            {
                return null;
            }

            // Error 2000 receives the expected type name and the actual type name, for example
            // Int32 and String.
            string typeName = parameterValue?.GetType().Name;
            return new ToolConfigurationParameterValidationResultData(parameterId, parameterValue, 2000.ToLanguageString(typeof(TType).Name, typeName));
        }

        /// <summary>
        /// Validates a number value.
        /// </summary>
        /// <typeparam name="TNumber">Number type</typeparam>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="minNumberValue">Minimum value</param>
        /// <param name="maxNumberValue">Maximum value</param>
        /// <param name="numberValue">Number value to be validated</param>
        /// <param name="numberLessThenMinimumErrorMessage">Number less than minimum error message</param>
        /// <param name="numberGreaterThenMaximumErrorMessage">Number greater than maximum error message</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateNumberValue<TNumber>(string parameterId, long minNumberValue, long maxNumberValue, TNumber numberValue, LanguageStringData numberLessThenMinimumErrorMessage = default, LanguageStringData numberGreaterThenMaximumErrorMessage = default) where TNumber : IComparable
        {
            // Both bounds are compared as long after converting the value, so a float is checked
            // against whole-number limits. Example: min 1, max 10, value 12 skips the first test
            // and fails the second with language string 2002.
            if (minNumberValue.CompareTo(numberValue.Convert<long>()) > 0)
            {
                // A caller-supplied message replaces the default one only when given; otherwise
                // 2001 receives the value and the minimum.
                return new ToolConfigurationParameterValidationResultData(parameterId, numberValue, numberLessThenMinimumErrorMessage ?? 2001.ToLanguageString(numberValue, minNumberValue));
            }
            else if (maxNumberValue.CompareTo(numberValue.Convert<long>()) < 0)
            {
                // Both bounds are inclusive: a value equal to the minimum or the maximum passes.
                return new ToolConfigurationParameterValidationResultData(parameterId, numberValue, numberGreaterThenMaximumErrorMessage ?? 2002.ToLanguageString(numberValue, maxNumberValue));
            }

            return null;
        }

        /// <summary>
        /// Validates a string value.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="minStringLength">Minimum string length</param>
        /// <param name="maxStringLength">Maximum string length</param>
        /// <param name="valueRegEx">RegEx to validate the string value</param>
        /// <param name="stringValue">String value to be validated</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateStringValue(string parameterId, int minStringLength, int maxStringLength, string valueRegEx, string stringValue)
        {
            // Length is checked before the pattern, so a string that is too short or too long is
            // reported by length even if it also fails the pattern; stringValue must not be null.
            if (stringValue.Length < minStringLength)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, stringValue, 2003.ToLanguageString(stringValue.Length, minStringLength));
            }
            else if (stringValue.Length > maxStringLength)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, stringValue, 2004.ToLanguageString(stringValue.Length, maxStringLength));
            }
            else if (!string.IsNullOrEmpty(valueRegEx) && !new Regex(valueRegEx).IsMatch(stringValue))
            {
                // Regex.IsMatch succeeds on a match anywhere in the string, so StringValueRegEx
                // must be anchored with ^ and $ to constrain the whole value.
                return new ToolConfigurationParameterValidationResultData(parameterId, stringValue, 2005.ToLanguageString(stringValue));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Validates an culture name value.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="stringValue">Culture name value to be validated</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateCultureNameValue(string parameterId, string stringValue)
        {
            try
            {
                // GetCultureInfo throws for names it does not know; the name it returns must then
                // equal the input, ignoring case, so "en-us" passes as "en-US".
                if (System.Globalization.CultureInfo.GetCultureInfo(stringValue).Name.Equals(stringValue, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            catch { }

            // Reached when the lookup throws or the returned name differs from the input.
            return new ToolConfigurationParameterValidationResultData(parameterId, stringValue, 2006.ToLanguageString());
        }

        /// <summary>
        /// Validates a list value.
        /// </summary>
        /// <typeparam name="TItem">Item type</typeparam>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="minListLength">Minimum list length</param>
        /// <param name="maxListLength">Maximum list length</param>
        /// <param name="listValue">List value to be validated</param>
        /// <param name="emptyListMessage">Empty list message</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateListValue<TItem>(string parameterId, int minListLength, int maxListLength, IList listValue, LanguageStringData emptyListMessage = default)
        {
            // The custom empty-list message is used only when it is given and the list is
            // required; otherwise an empty list falls through to the general minimum check.
            if (listValue.Count == 0 && minListLength > 0 && emptyListMessage is not null)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, listValue, emptyListMessage);
            }
            // Both limits are inclusive: a list of exactly minListLength or maxListLength items
            // passes.
            if (listValue.Count < minListLength)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, listValue, 2007.ToLanguageString(listValue.Count, minListLength));
            }
            else if (listValue.Count > maxListLength)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, listValue, 2008.ToLanguageString(listValue.Count, maxListLength));
            }
            else
            {
                try
                {
                    Dictionary<int, LanguageStringData> errors = new Dictionary<int, LanguageStringData>();
                    // Every item is tested, so the result lists each bad index rather than only
                    // the first one.
                    for (int index = 0; index < listValue.Count; index++)
                    {
                        // TryConvert checks convertibility only; the converted value is thrown
                        // away.
                        if (!listValue[index].TryConvert<TItem>(out _))
                        {
                            errors.Add(index, 2009.ToLanguageString(listValue[index]?.GetType().Name, typeof(TItem).Name));
                        }
                    }

                    if (errors.Count > 0)
                    {
                        // The summary message names the expected item type, and ErrorMessages maps
                        // each failing index to its own message.
                        return new ToolConfigurationParameterValidationResultData(parameterId, listValue, 2010.ToLanguageString(typeof(TItem).Name))
                        {
                            ErrorMessages = errors
                        };
                    }

                    return null;
                }
                catch
                {
                    // Any exception during the item checks gives the summary error without
                    // messages for each item.
                    return new ToolConfigurationParameterValidationResultData(parameterId, listValue, 2010.ToLanguageString(typeof(TItem).Name));
                }
            }
        }

        /// <summary>
        /// Validates URI.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="technologyIds">List of supported technology IDs</param>
        /// <param name="uri">URI to validate</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateUri(string parameterId, int[] technologyIds, string uri)
        {
            // Without technology ids there is no connector to ask, so the uri cannot be checked
            // and fails with 2011.
            if (technologyIds is null)
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, uri,
                    2011.ToLanguageString());
            }
            // The first connector that accepts the uri ends the search, so the order of
            // technologyIds sets priority.
            foreach (int technologyId in technologyIds)
            {
                ITechnologyConnector technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(technologyId);
                // An id with no registered connector is logged and skipped, not treated as an
                // error; if no id has a connector, the uri fails below.
                if (technologyConnector is null)
                {
                    LogWarning($"Technology Id {technologyId} is not supported!");
                }
                else
                {
                    // The shape of the uri is judged by each technology's own configuration
                    // connector, not by this class.
                    if (technologyConnector.ConfigurationConnector.ValidateUri(uri))
                    {
                        return null;
                    }
                }
            }

            // Reached when no listed technology accepted the uri, including when the array is
            // empty.
            return new ToolConfigurationParameterValidationResultData(parameterId, uri,
                2013.ToLanguageString());
        }

        /// <summary>
        /// Validates a list of account references.
        /// </summary>
        /// <param name="defaultAccountReferenceParameterId">Optional parameter identifier of a default account reference</param>
        /// <param name="defaultAccountReference">Optional reference to a default account</param>
        /// <param name="accountListParameterId">Parameter identifier of the account list to validate</param>
        /// <param name="accountReferenceList">List of account references</param>
        /// <param name="accountReferenceTypes">Account reference types of the accepted account references in the list</param>
        /// <param name="allowEmptyList">Allows an empty list</param>
        /// <param name="errorDefaultAccountLanguageStringId">Error language string identifier in case the default account reference can't be resolved to an account</param>
        /// <param name="errorAccountReferenceListLanguageStringId">Error language string identifier in case the account reference list can't be resolved to accounts</param>
        /// <param name="resultAccountReferences">Optional list of result account references</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateAccountReferenceList(string defaultAccountReferenceParameterId, string defaultAccountReference, string accountListParameterId, string[] accountReferenceList, int[] accountReferenceTypes, bool allowEmptyList, int errorDefaultAccountLanguageStringId, int errorAccountReferenceListLanguageStringId, List<AccountReferenceData> resultAccountReferences = null)
        {
            // The output list is cleared first, so after a call it holds only this call's
            // validated references, even when validation fails early.
            resultAccountReferences?.Clear();
            // A default parameter id with an empty default reference fails at once with the
            // caller's string id; the list is not examined.
            if (!string.IsNullOrEmpty(defaultAccountReferenceParameterId) && string.IsNullOrEmpty(defaultAccountReference))
            {
                return new ToolConfigurationParameterValidationResultData(defaultAccountReferenceParameterId, defaultAccountReference, errorDefaultAccountLanguageStringId.ToLanguageString());
            }

            List<AccountReferenceData> validatedAccountReferences = new List<AccountReferenceData>();
            List<string> accountReferences = new List<string>();
            List<string> unresolvableAccountReferences = new List<string>();
            List<AccountReferenceData> previewAccountReferences = new List<AccountReferenceData>();

            // When a default reference is present it sits first in the list and is left out of the
            // preview; the flag turns true after the first pass.
            bool addNextValidatedAccountReference = string.IsNullOrEmpty(defaultAccountReferenceParameterId);
            // Minimum count of references that must resolve: with a default reference, 1 if an
            // empty list is allowed and 2 if not; without one, 1 if not allowed and 0 if allowed.
            // Example: no default and allowEmptyList false gives 1.
            int minAccountReferences = !string.IsNullOrEmpty(defaultAccountReferenceParameterId) && allowEmptyList ? 1 : (!string.IsNullOrEmpty(defaultAccountReferenceParameterId) && !allowEmptyList ? 2 : (!allowEmptyList ? 1 : 0));
            if (!string.IsNullOrEmpty(defaultAccountReferenceParameterId))
            {
                accountReferences.Add(defaultAccountReference);
            }
            // Null and empty entries are dropped, so the indices used below refer to this combined
            // list, with the default reference at index 0 when present.
            accountReferences.AddRange(accountReferenceList?.Where(accountReference => !string.IsNullOrEmpty(accountReference)) ?? Array.Empty<string>());

            LogDebug($"Testing {JsonConvert.SerializeObject(accountReferences)} ...");
            // Fails early with 2016 when references are required but none are left after blank
            // entries are removed.
            if (minAccountReferences > 0 && accountReferences.Count == 0)
            {
                return new ToolConfigurationParameterValidationResultData(accountListParameterId, accountReferenceList,
                    2016.ToLanguageString());
            }

            Dictionary<int, LanguageStringData> errorMessages = new Dictionary<int, LanguageStringData>();
            for (int index = 0; index < accountReferences.Count; index++)
            {
                string accountReference = accountReferences[index];
                // Takes a copy of the flag for this iteration, so the callbacks use the value that
                // held for this reference even though the flag changes below.
                bool addValidatedAccountReference = addNextValidatedAccountReference;
                LogDebug($"Testing {accountReference} ...");
                // TestAccountReference reports each reference through one of two callbacks:
                // resolved accounts are collected and added to the preview, and unresolved ids are
                // noted with error 2014 under their index.
                accountReferenceUtility.TestAccountReference(accountReference, accountReferenceTypes, true, true, accountReference =>
                {
                    validatedAccountReferences.Add(accountReference);

                    if (addValidatedAccountReference)
                    {
                        previewAccountReferences.Add(accountReference);
                    }
                }, accountReferenceId =>
                {
                    unresolvableAccountReferences.Add(accountReferenceId);
                    errorMessages.Add(index, 2014.ToLanguageString());
                });
                // From the second reference on, resolved accounts always go to the preview.
                addNextValidatedAccountReference = true;
            }
            // The validated references, including the default reference, are copied to the
            // caller's list.
            resultAccountReferences?.AddRange(validatedAccountReferences);
            LogDebug($"{unresolvableAccountReferences.Count} references unresolved");
            // Always returns a result that carries the preview. It has an error when fewer
            // references resolved than the minimum, naming every reference, or when any failed to
            // resolve, naming only those. Example: min 2 with one resolved names all references.
            return new ToolConfigurationParameterValidationResultData(accountListParameterId, accountReferenceList, true, previewAccountReferences,
                validatedAccountReferences.Count < minAccountReferences || unresolvableAccountReferences.Count > 0,
                validatedAccountReferences.Count < minAccountReferences ? errorAccountReferenceListLanguageStringId.ToLanguageString(string.Join(", ", accountReferences)) :
                (unresolvableAccountReferences.Count > 0 ? errorAccountReferenceListLanguageStringId.ToLanguageString(string.Join(", ", unresolvableAccountReferences)) : null))
            { ErrorMessages = errorMessages.Count > 0 ? errorMessages : null };
        }

        /// <summary>
        /// Validates an account name value.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="userName">User name value to be validated</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateAccountName(string parameterId, string userName)
        {
            // Only emptiness is checked; whether the account exists is not checked here.
            if (string.IsNullOrEmpty(userName))
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, userName, 214.ToLanguageString());
            }
            else
            {
                // Any non-empty name passes.
                return new ToolConfigurationParameterValidationResultData(parameterId, userName, false, null, false, null, false, null, false, null);
            }
        }

        /// <summary>
        /// Validates an account password value.
        /// </summary>
        /// <param name="parameterId">Parameter identifier</param>
        /// <param name="password">Password value to be validated</param>
        /// <returns>Validation result</returns>
        protected ToolConfigurationParameterValidationResultData ValidateAccountPassword(string parameterId, string password)
        {
            // Only emptiness is checked, so any non-empty password is accepted.
            if (string.IsNullOrEmpty(password))
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, password,
                    215.ToLanguageString());
            }
            else
            {
                return new ToolConfigurationParameterValidationResultData(parameterId, password, false, null, false, null, false, null, false, null);
            }
        }

        /// <summary>
        /// Get system entry point id.
        /// </summary>
        /// <param name="technologyId">Technology ID</param>
        /// <param name="systemUri">System URI</param>
        /// <param name="uri">URI of the object to be resolved to a relative system entry point</param>
        /// <returns>System entry point id</returns>
        protected RelativeSystemEntryPointData GetSystemEntryPointId(int technologyId, string systemUri, string uri)
        {
            // Unknown system uri gives null, so callers must handle a missing entry point.
            SystemData system = systemStorage.GetSystemByUri(systemUri);
            if (system is null)
            {
                return null;
            }

            // All entry points of the system are loaded, and only those with the given technology
            // id are considered below.
            SystemEntryPointData[] systemSystemEntryPoints = systemStorage.GetSystemSystemEntryPoints(system.Id);
            SystemEntryPointData systemEntryPoint = null;
            ITechnologyConnector technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(technologyId);
            if (technologyConnector is null)
            {
                return null;
            }

            // Among the entry points with this technology, the loop looks for those that equal uri
            // or yield a non-empty relative uri from uri against them.
            foreach (SystemEntryPointData entryPoint in systemSystemEntryPoints.Where(ep => ep.TechnologyId == technologyId))
            {
                if (technologyConnector.ConfigurationConnector.AreUrisEqual(entryPoint.Uri, uri) || !string.IsNullOrEmpty(technologyConnector.ConfigurationConnector.GetRelativeUri(uri, entryPoint.Uri)))
                {
                    // A candidate replaces the current choice only when GetRelativeUri gives a
                    // non-empty result for it against the current choice, so the one kept is the
                    // entry point closest to uri by that measure.
                    if (systemEntryPoint is null || !string.IsNullOrEmpty(technologyConnector.ConfigurationConnector.GetRelativeUri(entryPoint.Uri, systemEntryPoint.Uri)))
                    {
                        systemEntryPoint = entryPoint;
                    }
                }
            }

            // Null when no entry point of this technology matched the uri.
            if (systemEntryPoint is null)
            {
                return null;
            }

            // The relative uri is computed against the chosen entry point; when the two uris are
            // equal it may be empty.
            return new RelativeSystemEntryPointData() { SystemEntryPointId = systemEntryPoint.Id, RelativeUri = technologyConnector.ConfigurationConnector.GetRelativeUri(uri, systemEntryPoint.Uri) };
        }

        /// <summary>
        /// Adds a system entry point for a system uri to the adapter.
        /// </summary>
        /// <param name="systemUri">System URI</param>
        /// <param name="entryPoint">System entry point</param>
        /// <returns>Added system entry point</returns>
        protected SystemEntryPointData AddSystemEntryPoint(string systemUri, SystemEntryPointData entryPoint)
        {
            // Gets or creates the system; a new system uses systemUri as both of the values
            // AddSystem takes.
            SystemData system = systemStorage.GetSystemByUri(systemUri) ?? systemStorage.AddSystem(systemUri, systemUri);
            entryPoint.SystemId = system.Id;
            // Keeps the object returned by storage, since the caller reads its Id, which the
            // object passed in may lack.
            entryPoint = systemStorage.AddSystemEntryPoint(entryPoint);
            return entryPoint;
        }

        /// <summary>
        /// Creates a file system entry point.
        /// </summary>
        /// <param name="fileServerName">File server name</param>
        /// <param name="uri">URI</param>
        /// <param name="accountName">Optional account name</param>
        /// <param name="password">Optional account password</param>
        /// <returns>Relative system entry point representation</returns>
        protected RelativeSystemEntryPointData CreateFileSystemEntryPoint(string fileServerName, string uri, string accountName, PasswordData password = null)
        {
            string[] split = (accountName ?? environment.UserDomainName + "\\" + environment.UserName).Split('\\');
            // Only exactly two parts are read as domain and user; any other count uses the first
            // part as the account with an empty claim.
            string accountReference = split.Length == 2 ? split[1] : split[0];
            int type = 0;
            string claim = split.Length == 2 ? split[0] : String.Empty;
            // An existing credential for the same account, type and claim is reused; a result of
            // zero or less means none was found and one is added, with the optional password.
            int credentialId = credentialStorage.GetCredentialId(accountReference, type, claim);
            if (credentialId <= 0)
            {
                credentialId = credentialStorage.AddOrUpdateCredential(new LoginCredentialData()
                {
                    AccountReferenceId = accountReference,
                    AccountReferenceType = type,
                    AccountReferenceClaim = claim,
                    Password = password
                });
            }

            // The entry point is stored under the file server name as system uri. Command-line
            // maxScanDepth and scanDocuments take precedence when they parse; otherwise the
            // configured values apply, with depth 8 and false as defaults and the configured depth
            // raised to at least 1.
            SystemEntryPointData entryPoint = AddSystemEntryPoint(fileServerName, new SystemEntryPointData()
            {
                TechnologyId = 2,
                ScanConfiguration = new ScanConfigurationData()
                {
                    MaxFullStoringDepth = int.TryParse(commandLine.GetParameterValue("maxScanDepth", string.Empty), out int maxScanDepth) ? maxScanDepth : Math.Max(1, applicationConfiguration.GetValue<int>("systemEntryPoints.fileSystem.maxScanDepth", 8)),
                    SkipUriRegexPattern = string.Empty,
                    ReadDocumentPermissions = bool.TryParse(commandLine.GetParameterValue("scanDocuments", string.Empty), out bool scanDocuments) ? scanDocuments : applicationConfiguration.GetValue<bool>("systemEntryPoints.fileSystem.scanDocuments", false)
                },
                CredentialId = credentialId,
                SiteId = 0,
                Uri = uri
            });

            // The new entry point is itself the root, so the relative uri is empty.
            return new RelativeSystemEntryPointData() { SystemEntryPointId = entryPoint.Id, RelativeUri = string.Empty };
        }

        /// <summary>
        /// Creates an active directory entry point.
        /// </summary>
        /// <param name="fullQualifiedDomainName">Full qualified domain name</param>
        /// <param name="uri">URI</param>
        /// <returns>Relative system entry point representation</returns>
        protected RelativeSystemEntryPointData CreateActiveDirectoryEntryPoint(string fullQualifiedDomainName, string uri)
        {
            // Always uses the current environment's user and domain with no password; accountName
            // and password are not parameters here.
            string accountReference = environment.UserName;
            int type = 0;
            string claim = environment.UserDomainName;
            int credentialId = credentialStorage.GetCredentialId(accountReference, type, claim);
            if (credentialId <= 0)
            {
                credentialId = credentialStorage.AddOrUpdateCredential(new LoginCredentialData()
                {
                    AccountReferenceId = accountReference,
                    AccountReferenceType = type,
                    AccountReferenceClaim = claim,
                    Password = default(PasswordData),
                });
            }

            // Unlike the file system entry point, depth is unlimited, document permissions are
            // never read, and properties are limited by propertyNameRegexPattern.
            SystemEntryPointData entryPoint = AddSystemEntryPoint(fullQualifiedDomainName, new SystemEntryPointData()
            {
                TechnologyId = 1,
                ScanConfiguration = new ScanConfigurationData()
                {
                    MaxFullStoringDepth = int.MaxValue,
                    SkipUriRegexPattern = string.Empty,
                    PropertyNameRegexPattern = this.propertyNameRegexPattern,
                    ReadDocumentPermissions = false
                },
                CredentialId = credentialId,
                SiteId = 0,
                Uri = uri
            });
            // As with the file system entry point, the new entry point is the root, so the
            // relative uri is empty.
            return new RelativeSystemEntryPointData() { SystemEntryPointId = entryPoint.Id, RelativeUri = string.Empty };
        }
    }
}
