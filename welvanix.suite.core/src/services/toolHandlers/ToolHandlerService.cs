/*
 * Turns an untyped (dynamic) tool configuration into a typed TToolConfiguration and hands it to
 * the subclass's typed overrides for validating it and for building a task pipeline context. The
 * conversion is a round trip through objectSerializer: the configuration is written out, then read
 * back as the typed class. BuildTaskPipelineContext validates first and throws if any parameter
 * fails, so the typed builder only receives configurations that passed validation. The protected
 * helpers return per-parameter validation results. GetToolInputVariables collects the variables
 * passed to the task, adding cleaning-specific entries when the configuration is a
 * CleanToolConfigurationData.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data;
using welvanix.suite.core.data.tools;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace welvanix.suite.core.services.toolHandlers;

public abstract class ToolHandlerService<TToolConfiguration> : ToolHandlerServiceBase
{
    /// <summary>
    /// The dynamic entry point converts the configuration and then dispatches to the typed abstract
    /// overload, so subclasses implement validation against their own configuration class only.
    /// </summary>
    public override ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, dynamic toolConfiguration)
    {
        return ValidateToolConfiguration(toolDefinition, convertToTypedToolConfiguration(toolConfiguration));
    }

    protected abstract ToolConfigurationValidationResultData ValidateToolConfiguration(ToolDefinitionData toolDefinition, TToolConfiguration toolConfiguration);

    public override ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition, int userId, dynamic toolConfiguration)
    {
        // Validation converts the dynamic configuration on its own, and the typed build further
        // down converts it again, so each call to this method serializes and deserializes the
        // configuration twice.
        ToolConfigurationValidationResultData cfgValidationRes = ValidateToolConfiguration(toolDefinition, toolConfiguration);

        if (cfgValidationRes.HasErrors)
            throw new Exception($"Failed to build task pipeline context: {String.Join(Environment.NewLine, cfgValidationRes.ParameterValidationsResults.Where(pvr => pvr.HasError).Select(pvr => pvr.ErrorMessage))}");

        var typedConfiguration = (TToolConfiguration)convertToTypedToolConfiguration(toolConfiguration);

        return BuildTaskPipelineContext(toolDefinition, userId, typedConfiguration);
    }

    protected abstract ToolTaskPipelineContextData BuildTaskPipelineContext(ToolDefinitionData toolDefinition,
                                                                            int userId,
                                                                            TToolConfiguration toolConfiguration);

    /// <summary>
    /// For each parameter definition, the value is found by indexing into the configuration one
    /// Path step at a time. For example, a path of "scan" then "depth" reads
    /// toolConfiguration["scan"]["depth"]. Every definition contributes at least one result to the
    /// returned array.
    /// </summary>
    protected ToolConfigurationParameterValidationResultData[] ValidateAnalyzerParameters(dynamic toolConfiguration,
                                                                                          ResourceAnalyzerConfigurationData analyzerConfiguration)
    {
        var results = new List<ToolConfigurationParameterValidationResultData>();

        foreach (var parameterDefinition in analyzerConfiguration.ConfigurationParameterDefinitions)
        {
            dynamic parameterValue = toolConfiguration;

            try
            {
                foreach (var step in parameterDefinition.Path)
                    parameterValue = parameterValue[step];
            }
            catch
            {
                // Any failure while walking the path, such as a missing key or a null part along
                // the way, falls back to the definition's default instead of failing validation.
                parameterValue = parameterDefinition.DefaultValue;
            }

            // A path that resolves to null also takes the default, so the checks below see null
            // only when the default is null too.
            parameterValue = parameterValue ?? parameterDefinition.DefaultValue;

            // The result count is saved so that the method can tell afterwards whether this
            // parameter added any errors.
            var currResultsCount = results.Count;

            try
            {
                // DataType codes that have no case here are not checked and always end up with a
                // success result.
                switch (parameterDefinition.DataType)
                {
                    case 1:
                        // The value is cast to long, so a value that cannot be cast raises one of
                        // the exceptions caught below. Each bound is checked separately: with a
                        // minimum of 10, a value of 5 adds exactly one error.
                        var intValue = (long)parameterValue;

                        if (intValue < parameterDefinition.MinNumberValue)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, intValue, $"097-Value is smaller than the minimum value!".ToLanguageString()));

                        if (intValue > parameterDefinition.MaxNumberValue)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, intValue, $"098-Value is greater than the maximum value!".ToLanguageString()));

                        break;

                    case 3:
                    case 21:
                    case 22:
                        var stringValue = (string)parameterValue ?? String.Empty;

                        // A missing string, where neither the path nor the default yields a
                        // value, is checked as empty text.
                        if (stringValue.Length < parameterDefinition.MinStringLength)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, stringValue, $"099-Text is shorter than the required minimum length!".ToLanguageString()));

                        // A string that is too long is reported with the same "greater than the
                        // maximum value" message that numbers use.
                        if (stringValue.Length > parameterDefinition.MaxStringLength)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, stringValue, $"098-Value is greater than the maximum value!".ToLanguageString()));

                        // The pattern check runs only when a pattern is set and ignores case.
                        // Regex.IsMatch succeeds on a match anywhere in the text unless the
                        // pattern itself is anchored.
                        if (!String.IsNullOrEmpty(parameterDefinition.StringValueRegEx) && !Regex.IsMatch(stringValue, parameterDefinition.StringValueRegEx, RegexOptions.IgnoreCase))
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, stringValue, $"104-Text does not match the required pattern!".ToLanguageString()));

                        break;

                    case 11:
                        // The list must arrive as a JSON array. A null value gives a null list,
                        // which is counted as zero entries, so any positive minimum reports it as
                        // too short.
                        var stringListValue = ((Newtonsoft.Json.Linq.JArray)parameterValue)?.ToObject<string[]>();

                        if ((stringListValue?.Length ?? 0) < parameterDefinition.MinListLength)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, stringListValue, $"105-The number of entries in the list is less than the required minimum number {parameterDefinition.MinListLength}!".ToLanguageString()));

                        if ((stringListValue?.Length ?? 0) > parameterDefinition.MaxListLength)
                            results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, stringListValue, $"106-The number of entries in the list is greater than the required maximum number {parameterDefinition.MaxListLength}!".ToLanguageString()));

                        break;
                }
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, parameterValue, $"107-The value is not of the expected type!".ToLanguageString()));
            }

            // A success entry is added only when this parameter produced no errors.
            if (results.Count == currResultsCount)
                results.Add(new ToolConfigurationParameterValidationResultData(parameterDefinition.Id, parameterValue));
        }

        return results.ToArray();
    }

    protected ToolConfigurationParameterValidationResultData ValidateAutomatedReviewAndModification(CleanToolConfigurationData cleanToolConfiguration)
    {
        // A modification comment is required only when review and modification are both enabled;
        // otherwise an empty comment passes.
        if ((cleanToolConfiguration.StartReview) && (cleanToolConfiguration.StartModification) && String.IsNullOrEmpty(cleanToolConfiguration.ModificationComment))
        {
            return new ToolConfigurationParameterValidationResultData("welvanix.modificationComment", cleanToolConfiguration.ModificationComment, $"163-Where the review is to be carried out automatically at the same time, a comment is mandatory!".ToLanguageString());
        }

        return new ToolConfigurationParameterValidationResultData("welvanix.modificationComment", cleanToolConfiguration.ModificationComment);
    }

    /// <summary>
    /// Unlike the check above, this requires a non-empty comment whatever the review and
    /// modification flags are, although it reports the same message.
    /// </summary>
    protected ToolConfigurationParameterValidationResultData ValidateModificationComment(string parameterId, string comment)
    {
        if (String.IsNullOrEmpty(comment))
        {
            return new ToolConfigurationParameterValidationResultData(parameterId, comment, $"163-Where the review is to be carried out automatically at the same time, a comment is mandatory!".ToLanguageString());
        }

        return new ToolConfigurationParameterValidationResultData(parameterId, comment);
    }

    protected ToolConfigurationParameterValidationResultData ValidateResources(string parameterId, int minListLength, int maxListLength, ResourceData[] resources)
    {
        // A null resource array is treated as empty, so any positive minimum fails. The minimum is
        // checked before the maximum, and only the first failure is returned.
        resources = resources ?? [];

        if (resources.Length < minListLength)
        {
            return new ToolConfigurationParameterValidationResultData(parameterId, resources, $"Zu wenig!".ToLanguageString());
        }

        if (resources.Length > maxListLength)
        {
            return new ToolConfigurationParameterValidationResultData(parameterId, resources, $"Zu viel!".ToLanguageString());
        }

        return new ToolConfigurationParameterValidationResultData(parameterId, resources);
    }

    /// <summary>
    /// The configuration is written out with objectSerializer and read back as TToolConfiguration.
    /// This maps the dynamic structure onto the typed class's members.
    /// </summary>
    private TToolConfiguration convertToTypedToolConfiguration(dynamic toolConfiguration)
    {
        string serializedToolConfiguration = objectSerializer.Serialize(toolConfiguration, false);
        return objectSerializer.Deserialize<TToolConfiguration>(serializedToolConfiguration, true);
    }

    /// <summary>
    /// Entries are added to the dictionary that the caller passes in, and that same instance is
    /// returned. Because Dictionary.Add throws ArgumentException for a key that already exists, the
    /// caller must not have filled any of these keys already.
    /// </summary>
    protected virtual Dictionary<string, object> GetToolInputVariables(ToolDefinitionData toolDefinition,
                                                                       int userId,
                                                                       Dictionary<string, object> inputVariables,
                                                                       TToolConfiguration toolConfiguration)
    {
        inputVariables.Add("CurrentUserId", userId);

        // The cleaning entries are added only when the typed configuration is a
        // CleanToolConfigurationData. Each entry's key is the property's name, taken with nameof,
        // so renaming a property changes the variable name the task sees.
        if (toolConfiguration is CleanToolConfigurationData cleanToolConfiguration)
        {
            inputVariables.Add(nameof(cleanToolConfiguration.OverwriteScanDepth), cleanToolConfiguration.OverwriteScanDepth);

            inputVariables.Add(nameof(cleanToolConfiguration.FileSystemScanDepth), cleanToolConfiguration.FileSystemScanDepth);
            inputVariables.Add(nameof(cleanToolConfiguration.FileSystemStorageDepth), cleanToolConfiguration.FileSystemStorageDepth);

            inputVariables.Add(nameof(cleanToolConfiguration.StartReview), cleanToolConfiguration.StartReview);
            inputVariables.Add(nameof(cleanToolConfiguration.ReviewSystemIds), cleanToolConfiguration.ReviewSystemIds);
            inputVariables.Add(nameof(cleanToolConfiguration.StartModification), cleanToolConfiguration.StartModification);
            inputVariables.Add(nameof(cleanToolConfiguration.ModificationComment), cleanToolConfiguration.ModificationComment);
            inputVariables.Add(nameof(cleanToolConfiguration.SaveModificationDetails), cleanToolConfiguration.SaveModificationDetails);
        }

        return inputVariables;
    }
}
