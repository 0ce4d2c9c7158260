/*
 * Exposes the diagnostics and method-tracing settings as a configuration unit. It holds a table of
 * thirteen typed parameters, their default values, and code that converts between flat key/value
 * dictionaries and a DiagnosticConfigurationData object stored as indented JSON in one file.
 * LoadCurrentConfiguration, GetSummary and TestCurrentConfiguration each read that file through
 * the injected file system. TestAndSaveConfiguration compares an edited dictionary with the stored
 * one, writes it only when they differ, and then checks the regex patterns of what is on disk. The
 * file system field must be injected before any of these calls, because every read and write goes
 * through it.
 */
using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.diagnostic;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace welvanix.core.configuration.services
{
  /// <summary>
  /// Keeps no state of its own besides the injected file system, so every result is rebuilt on each
  /// call from the file or from the parameter table.
  /// </summary>
  public sealed class DiagnosticsConfigurationService : UnitConfigurationService
  {
    #region Public constant

    public const string UnitName = "Diagnostics";

    /// <summary>
    /// These strings are the keys of every dictionary the class takes or returns. The JSON file
    /// uses the property names of DiagnosticConfigurationData instead, so renaming a key changes
    /// the dictionaries but not the file layout.
    /// </summary>
    public const string DiagnosticsEnabledParameterName = "diagnostics.enabled";

    /// <summary>
    /// The dots are only part of the key text; nothing in this class splits or parses them.
    /// </summary>
    public const string MethodTracingEnabledParameterName = "diagnostics.methodTracing.enabled";
    public const string MethodTracingStandardLogParameterName = "diagnostics.methodTracing.standardLog";
    public const string MethodTracingDiagnosticLogParameterName = "diagnostics.methodTracing.diagnosticLog";
    public const string MethodTracingPublicParameterName = "diagnostics.methodTracing.public";
    public const string MethodTracingProtectedParameterName = "diagnostics.methodTracing.protected";
    public const string MethodTracingPrivateParameterName = "diagnostics.methodTracing.private";
    public const string MethodTracingParametersParameterName = "diagnostics.methodTracing.parameters";
    public const string MethodTracingResultParameterName = "diagnostics.methodTracing.result";
    public const string MethodTracingNamespaceNamePatternParameterName = "diagnostics.methodTracing.pattern.namespaceName";
    public const string MethodTracingClassNamePatternParameterName = "diagnostics.methodTracing.pattern.className";
    public const string MethodTracingMethodNamePatternParameterName = "diagnostics.methodTracing.pattern.methodName";
    public const string MethodTracingMethodMaxValueLengthParameterName = "diagnostics.methodTracing.maxValueLength";

    #endregion Public constant

    #region Private members

    /// <summary>
    /// The file system is injected at the IOBase run level. No member here may be used before
    /// injection, or the file access fails with a null reference.
    /// </summary>
    [InjectedService(RunLevel.Activate)]
    private IFileSystem fileSystem = null;

    #endregion Private members

    /// <summary>
    /// Describes each parameter, keyed by the same constant that sits in its Name. Boolean entries
    /// accept any value in their Validator and parse text with bool.TryParse, so unreadable text
    /// such as "yes" becomes false rather than an error. The three pattern entries reject whatever
    /// isValidRegex refuses, including an empty string. The length entry accepts a boxed int or
    /// long, and it parses text with int.Parse, which throws on text like "abc" instead of falling
    /// back.
    /// </summary>
    public override Dictionary<string, ConfigurationParameterData> Parameters { get; } = new Dictionary<string, data.ConfigurationParameterData>()
    {
      { DiagnosticsEnabledParameterName   , new ConfigurationParameterData(){ Name = DiagnosticsEnabledParameterName, Label = "Enabled".ToLanguageString(), Description = "Enabled Diagnostic produces detailed log output from all CARO components.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingEnabledParameterName   , new ConfigurationParameterData(){ Name = MethodTracingEnabledParameterName, Label = "Method-Tracing Enabled".ToLanguageString(), Description = "Enabled Method-Tracing produces detailed information about the internal data processing from all CARO components.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingStandardLogParameterName   , new ConfigurationParameterData(){ Name = MethodTracingStandardLogParameterName, Label = "Standard-Log".ToLanguageString(), Description = "Use Standard-Log as destination for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingDiagnosticLogParameterName   , new ConfigurationParameterData(){ Name = MethodTracingDiagnosticLogParameterName, Label = "Diagnostic-Log".ToLanguageString(), Description = "Use Diagnostic-Log as destination for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingPublicParameterName  , new ConfigurationParameterData(){ Name = MethodTracingPublicParameterName, Label = "Public methods".ToLanguageString(), Description = "Log public methods for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingProtectedParameterName  , new ConfigurationParameterData(){ Name = MethodTracingProtectedParameterName, Label = "Protected methods".ToLanguageString(), Description = "Log protected methods for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingPrivateParameterName  , new ConfigurationParameterData(){ Name = MethodTracingPrivateParameterName, Label = "Private methods".ToLanguageString(), Description = "Log private methods for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingParametersParameterName  , new ConfigurationParameterData(){ Name = MethodTracingParametersParameterName, Label = "Log Parameters".ToLanguageString(), Description = "Log method parameters for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingResultParameterName  , new ConfigurationParameterData(){ Name = MethodTracingResultParameterName, Label = "Log result".ToLanguageString(), Description = "Log method result for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(bool), Validator = delegate(object value, Dictionary<string, object> configuration) { return null; }, ConvertFromString = delegate (string value) { return bool.TryParse(value, out var param) && param; }, ConvertToString = delegate (object value) { return value.ToString(); } } },
      { MethodTracingNamespaceNamePatternParameterName, new ConfigurationParameterData(){ Name = MethodTracingNamespaceNamePatternParameterName, Label = "Namespace-Name (Regex)".ToLanguageString(), Description = "Log methods only from classes in namespaces with matching name for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(string), Validator = delegate(object value, Dictionary<string, object> configuration) { return isValidRegex((string) value) ? null : "Invalid Regex for name.".ToLanguageString(); }, ConvertFromString = delegate (string value) { return value; }, ConvertToString = delegate (object value) { return (string) value; } } },
      { MethodTracingClassNamePatternParameterName, new ConfigurationParameterData(){ Name = MethodTracingClassNamePatternParameterName, Label = "Class-Name (Regex)".ToLanguageString(), Description = "Log methods only from classes with matching name for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(string), Validator = delegate(object value, Dictionary<string, object> configuration) { return isValidRegex((string) value) ? null : "Invalid Regex for name.".ToLanguageString(); }, ConvertFromString = delegate (string value) { return value; }, ConvertToString = delegate (object value) { return (string) value; } } },
      { MethodTracingMethodNamePatternParameterName, new ConfigurationParameterData(){ Name = MethodTracingMethodNamePatternParameterName, Label = "Method-Name (Regex)".ToLanguageString(), Description = "Log methods only with matching name for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(string), Validator = delegate(object value, Dictionary<string, object> configuration) { return isValidRegex((string) value) ? null : "Invalid Regex for name.".ToLanguageString(); }, ConvertFromString = delegate (string value) { return value; }, ConvertToString = delegate (object value) { return (string) value; } } },
      { MethodTracingMethodMaxValueLengthParameterName, new ConfigurationParameterData(){ Name = MethodTracingMethodMaxValueLengthParameterName, Label = "Max value length".ToLanguageString(), Description = "The maximum length for all values for activated Method-Tracing.".ToLanguageString(), HideInputValue = false, DataType = typeof(int), Validator = delegate(object value, Dictionary<string, object> configuration) { return value is Int32 || value is Int64 ? (LanguageStringData) null : "No int-value".ToLanguageString(); }, ConvertFromString = delegate (string value) { return int.Parse(value); }, ConvertToString = delegate (object value) { return value.ToString(); } } },
    };

    /// <summary>
    /// A fixed value handed to the base class; nothing in this class reads it.
    /// </summary>
    public override int Order { get; } = 200;

    public override string Name { get; } = UnitName;

    /// <summary>
    /// Builds a new dictionary on every call, so callers may change it freely. With these values
    /// tracing is off. Once enabled, it uses only the standard log and covers public methods with
    /// their parameters and results. The ".*" patterns match every namespace, class and method
    /// name. The length 512 is boxed as int, which the length validator accepts.
    /// </summary>
    public override Dictionary<string, object> CreateDefaultConfiguration()
    {
      return new Dictionary<string, object>()
      {
        { DiagnosticsEnabledParameterName, false },
        { MethodTracingEnabledParameterName, false },
        { MethodTracingStandardLogParameterName, true },
        { MethodTracingDiagnosticLogParameterName, false },
        { MethodTracingPublicParameterName, true },
        { MethodTracingProtectedParameterName, false },
        { MethodTracingPrivateParameterName, false },
        { MethodTracingParametersParameterName, true },
        { MethodTracingResultParameterName, true },
        { MethodTracingNamespaceNamePatternParameterName, ".*" },
        { MethodTracingClassNamePatternParameterName, ".*" },
        { MethodTracingMethodNamePatternParameterName, ".*" },
        { MethodTracingMethodMaxValueLengthParameterName, 512},
      };
    }

    /// <summary>
    /// Flattens the stored file into the key/value form used by the other members. A missing file
    /// gives an empty dictionary, and so does any exception while reading, parsing or reaching into
    /// MethodTracingConfiguration. Callers therefore never see a failure here, only an empty result
    /// that AreConfigurationsEqual treats as different from any full configuration.
    /// </summary>
    public override Dictionary<string, object> LoadCurrentConfiguration()
    {
      try
      {
        var diagnosticConfigurationData = this.loadDiagnosticConfiguration();
        // Null means no file was found, or the file held no object.
        if (diagnosticConfigurationData == null)
          return new Dictionary<string, object>();
        
        // AreConfigurationsEqual later converts MaxValueLength with Convert.ToInt32, so the boxed
        // type placed here does not affect comparison.
        return new Dictionary<string, object>()
        {
        { DiagnosticsEnabledParameterName, diagnosticConfigurationData.Enabled },
        { MethodTracingEnabledParameterName, diagnosticConfigurationData.MethodTracingConfiguration.Enabled },
        { MethodTracingStandardLogParameterName, diagnosticConfigurationData.MethodTracingConfiguration.UseStandardLog },
        { MethodTracingDiagnosticLogParameterName, diagnosticConfigurationData.MethodTracingConfiguration.UseDiagnosticLog },
        { MethodTracingPublicParameterName, diagnosticConfigurationData.MethodTracingConfiguration.TracePublic },
        { MethodTracingProtectedParameterName, diagnosticConfigurationData.MethodTracingConfiguration.TraceProtected },
        { MethodTracingPrivateParameterName, diagnosticConfigurationData.MethodTracingConfiguration.TracePrivate },
        { MethodTracingParametersParameterName, diagnosticConfigurationData.MethodTracingConfiguration.TraceParameters },
        { MethodTracingResultParameterName, diagnosticConfigurationData.MethodTracingConfiguration.TraceResult },
        { MethodTracingNamespaceNamePatternParameterName, diagnosticConfigurationData.MethodTracingConfiguration.NamespaceNamePattern},
        { MethodTracingClassNamePatternParameterName, diagnosticConfigurationData.MethodTracingConfiguration.ClassNamePattern},
        { MethodTracingMethodNamePatternParameterName, diagnosticConfigurationData.MethodTracingConfiguration.MethodNamePattern},
        { MethodTracingMethodMaxValueLengthParameterName, diagnosticConfigurationData.MethodTracingConfiguration.MaxValueLength},
        };
      }
      catch
      {
        // The empty dictionary makes TestAndSaveConfiguration treat the stored state as changed
        // and rewrite the file.
        return new Dictionary<string, object>();
      }
    }

    /// <summary>
    /// Reads the file again and ignores the configuration argument, so the summary shows what is
    /// stored, not what is being edited. Booleans print through ToString as "True" or "False", and
    /// patterns appear as their stored text.
    /// </summary>
    public override SummaryData[] GetSummary(Dictionary<string, object> configuration)
    {
      DiagnosticConfigurationData diagnosticConfigurationData;

      try
      {
        diagnosticConfigurationData = this.loadDiagnosticConfiguration();
      }
      catch
      {
        diagnosticConfigurationData = null;
      }

      // A read or parse error was turned into null above, so a broken file and a missing one both
      // give an empty summary.
      if (diagnosticConfigurationData == null)
        return Array.Empty<SummaryData>();

      return new SummaryData[]
      {
        new SummaryData(){ Name = "Diagnostic Enabled".ToLanguageString(), Value = diagnosticConfigurationData.Enabled.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Enabled".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.Enabled.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing use Standard-Log".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.UseStandardLog.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing use Diagnostic-Log".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.UseDiagnosticLog.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Public methods".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.TracePublic.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Protected methods".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.TraceProtected.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Private methods".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.TracePrivate.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing method parameters".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.TraceParameters.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing method results".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.TraceResult.ToString().ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Namespace-Name-Pattern".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.NamespaceNamePattern.ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Class-Name-Pattern".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.ClassNamePattern.ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing Method-Name-Pattern".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.MethodNamePattern.ToLanguageString() },
        new SummaryData(){ Name = "Method-Tracing max value length".ToLanguageString(), Value = diagnosticConfigurationData.MethodTracingConfiguration.MaxValueLength.ToString().ToLanguageString() },
      };
    }

    /// <summary>
    /// Returns true only when both dictionaries contain all thirteen keys and each pair of values
    /// matches. A key missing from either side gives false, because each clause checks ContainsKey
    /// before its cast and &amp;&amp; stops at the first false. Booleans and patterns use a direct
    /// cast, so a value of another boxed type throws InvalidCastException rather than returning
    /// false. Patterns compare by string value, and two nulls count as equal. The length goes
    /// through Convert.ToInt32, so 512 as int equals 512L as long.
    /// </summary>
    public override bool AreConfigurationsEqual(Dictionary<string, object> config1, Dictionary<string, object> config2)
    {
      return
    config1.ContainsKey(DiagnosticsEnabledParameterName) && config2.ContainsKey(DiagnosticsEnabledParameterName) && (bool)config1[DiagnosticsEnabledParameterName] == (bool)config2[DiagnosticsEnabledParameterName] &&
    config1.ContainsKey(MethodTracingEnabledParameterName) && config2.ContainsKey(MethodTracingEnabledParameterName) && (bool)config1[MethodTracingEnabledParameterName] == (bool)config2[MethodTracingEnabledParameterName] &&
    config1.ContainsKey(MethodTracingStandardLogParameterName) && config2.ContainsKey(MethodTracingStandardLogParameterName) && (bool)config1[MethodTracingStandardLogParameterName] == (bool)config2[MethodTracingStandardLogParameterName] &&
    config1.ContainsKey(MethodTracingDiagnosticLogParameterName) && config2.ContainsKey(MethodTracingDiagnosticLogParameterName) && (bool)config1[MethodTracingDiagnosticLogParameterName] == (bool)config2[MethodTracingDiagnosticLogParameterName] &&
    config1.ContainsKey(MethodTracingPublicParameterName) && config2.ContainsKey(MethodTracingPublicParameterName) && (bool)config1[MethodTracingPublicParameterName] == (bool)config2[MethodTracingPublicParameterName] &&
    config1.ContainsKey(MethodTracingProtectedParameterName) && config2.ContainsKey(MethodTracingProtectedParameterName) && (bool)config1[MethodTracingProtectedParameterName] == (bool)config2[MethodTracingProtectedParameterName] &&
    config1.ContainsKey(MethodTracingPrivateParameterName) && config2.ContainsKey(MethodTracingPrivateParameterName) && (bool)config1[MethodTracingPrivateParameterName] == (bool)config2[MethodTracingPrivateParameterName] &&
    config1.ContainsKey(MethodTracingParametersParameterName) && config2.ContainsKey(MethodTracingParametersParameterName) && (bool)config1[MethodTracingParametersParameterName] == (bool)config2[MethodTracingParametersParameterName] &&
    config1.ContainsKey(MethodTracingResultParameterName) && config2.ContainsKey(MethodTracingResultParameterName) && (bool)config1[MethodTracingResultParameterName] == (bool)config2[MethodTracingResultParameterName] &&
    config1.ContainsKey(MethodTracingNamespaceNamePatternParameterName) && config2.ContainsKey(MethodTracingNamespaceNamePatternParameterName) && (string)config1[MethodTracingNamespaceNamePatternParameterName] == (string)config2[MethodTracingNamespaceNamePatternParameterName] &&
    config1.ContainsKey(MethodTracingClassNamePatternParameterName) && config2.ContainsKey(MethodTracingClassNamePatternParameterName) && (string)config1[MethodTracingClassNamePatternParameterName] == (string)config2[MethodTracingClassNamePatternParameterName] &&
    config1.ContainsKey(MethodTracingMethodNamePatternParameterName) && config2.ContainsKey(MethodTracingMethodNamePatternParameterName) && (string)config1[MethodTracingMethodNamePatternParameterName] == (string)config2[MethodTracingMethodNamePatternParameterName] &&
    config1.ContainsKey(MethodTracingMethodMaxValueLengthParameterName) && config2.ContainsKey(MethodTracingMethodMaxValueLengthParameterName) && Convert.ToInt32(config1[MethodTracingMethodMaxValueLengthParameterName]) == Convert.ToInt32(config2[MethodTracingMethodMaxValueLengthParameterName]);
    }

    /// <summary>
    /// Reads the stored file, not any edited values. Only the three pattern keys can get a message,
    /// each from isValidRegex; every other key maps to null, the same value the validators return
    /// for an accepted input. testProgress is never called. This read has no try around it, so a
    /// parse error reaches the caller; TestAndSaveConfiguration catches it.
    /// </summary>
    public override Dictionary<string, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress)
    {
      DiagnosticConfigurationData diagnosticConfigurationData = this.loadDiagnosticConfiguration();

      // One entry per parameter, using the same keys as Parameters.
      return new Dictionary<string, LanguageStringData>()
      {
        { DiagnosticsEnabledParameterName, null },
        { MethodTracingEnabledParameterName, null },
        { MethodTracingStandardLogParameterName, null },
        { MethodTracingDiagnosticLogParameterName, null },
        { MethodTracingPublicParameterName, null },
        { MethodTracingProtectedParameterName, null },
        { MethodTracingPrivateParameterName, null },
        { MethodTracingParametersParameterName, null },
        { MethodTracingResultParameterName, null },
        { MethodTracingNamespaceNamePatternParameterName, isValidRegex(diagnosticConfigurationData.MethodTracingConfiguration.NamespaceNamePattern) ? null : "Invalid regex.".ToLanguageString() },
        { MethodTracingClassNamePatternParameterName, isValidRegex(diagnosticConfigurationData.MethodTracingConfiguration.ClassNamePattern) ? null : "Invalid regex.".ToLanguageString() },
        { MethodTracingMethodNamePatternParameterName, isValidRegex(diagnosticConfigurationData.MethodTracingConfiguration.MethodNamePattern) ? null : "Invalid regex.".ToLanguageString() },
        { MethodTracingMethodMaxValueLengthParameterName, null },
      };
    }

    /// <summary>
    /// Saves the edited configuration only when it differs from what is stored, then reads back and
    /// tests the stored file. There are three outcomes. A failed write returns the write error
    /// against every key. Any exception while building, saving or testing is logged, and its
    /// message is returned against every key. Otherwise the result of TestCurrentConfiguration is
    /// returned.
    /// </summary>
    public override Dictionary<string, LanguageStringData> TestAndSaveConfiguration(Dictionary<string, object> configuration, Action<TimeSpan> testProgress)
    {
      Dictionary<string, LanguageStringData> result;
      Dictionary<string, object> current_configuration;

      try
      {
        // A missing or unreadable file gives an empty dictionary here, which makes the comparison
        // below false and forces a save.
        current_configuration = this.LoadCurrentConfiguration();
      }
      catch
      {
        current_configuration = new Dictionary<string, object>();
      }

      try
      {
        // Equal configurations skip the write and go straight to the test, so submitting the same
        // values twice writes the file only once.
        if (this.AreConfigurationsEqual(current_configuration, configuration) == false)
        {
          // The direct casts require every key to be present with the exact boxed type (the length
          // may be an int or a long, as after a clone). A missing key throws, and the outer catch
          // then reports that message against every parameter.
          DiagnosticConfigurationData diagnosticConfigurationData = new DiagnosticConfigurationData()
          {
            Enabled = (bool)configuration[DiagnosticsEnabledParameterName],
            MethodTracingConfiguration = new MethodTracingConfigurationData()
            {
              Enabled = (bool)configuration[MethodTracingEnabledParameterName],
              UseStandardLog = (bool)configuration[MethodTracingStandardLogParameterName],
              UseDiagnosticLog = (bool)configuration[MethodTracingDiagnosticLogParameterName],
              TracePublic = (bool)configuration[MethodTracingPublicParameterName],
              TraceProtected = (bool)configuration[MethodTracingProtectedParameterName],
              TracePrivate = (bool)configuration[MethodTracingPrivateParameterName],
              TraceParameters = (bool)configuration[MethodTracingParametersParameterName],
              TraceResult = (bool)configuration[MethodTracingResultParameterName],
              NamespaceNamePattern = (string)configuration[MethodTracingNamespaceNamePatternParameterName],
              ClassNamePattern = (string)configuration[MethodTracingClassNamePatternParameterName],
              MethodNamePattern = (string)configuration[MethodTracingMethodNamePatternParameterName],
              MaxValueLength = Convert.ToInt32(configuration[MethodTracingMethodMaxValueLengthParameterName]),
            },
          };

          // saveDiagnosticConfiguration turns a write failure into a message instead of throwing.
          // That failure is therefore handled here, not by the catch below, and is not passed to
          // LogError.
          LanguageStringData saveState = saveDiagnosticConfiguration(diagnosticConfigurationData);
          if (saveState != null)
          {
            // One file holds every parameter, so the same write error is attached to each key.
            return new Dictionary<string, LanguageStringData>()
            {
              { DiagnosticsEnabledParameterName, saveState },
              { MethodTracingEnabledParameterName, saveState },
              { MethodTracingStandardLogParameterName, saveState },
              { MethodTracingDiagnosticLogParameterName, saveState },
              { MethodTracingPublicParameterName, saveState },
              { MethodTracingProtectedParameterName, saveState },
              { MethodTracingPrivateParameterName, saveState },
              { MethodTracingParametersParameterName, saveState },
              { MethodTracingResultParameterName, saveState },
              { MethodTracingNamespaceNamePatternParameterName, saveState },
              { MethodTracingClassNamePatternParameterName, saveState },
              { MethodTracingMethodNamePatternParameterName, saveState },
              { MethodTracingMethodMaxValueLengthParameterName, saveState },
            };
          }
        }

        // Runs after a successful save or when nothing changed, and reads back the file just
        // written. A pattern that isValidRegex rejects is therefore saved first and only reported
        // in this result.
        result = TestCurrentConfiguration(testProgress);
      }
      catch (Exception ex)
      {
        // Catches exceptions from the casts above and from TestCurrentConfiguration, such as a
        // JSON parse error in the file read back. The message is logged once and then copied to
        // every key.
        LogError(ex.Message);
        result = new Dictionary<string, LanguageStringData>()
        {
          { DiagnosticsEnabledParameterName, ex.Message.ToLanguageString() },
          { MethodTracingEnabledParameterName, ex.Message.ToLanguageString() },
          { MethodTracingStandardLogParameterName, ex.Message.ToLanguageString() },
          { MethodTracingDiagnosticLogParameterName, ex.Message.ToLanguageString() },
          { MethodTracingPublicParameterName, ex.Message.ToLanguageString() },
          { MethodTracingProtectedParameterName, ex.Message.ToLanguageString() },
          { MethodTracingPrivateParameterName, ex.Message.ToLanguageString() },
          { MethodTracingParametersParameterName, ex.Message.ToLanguageString() },
          { MethodTracingResultParameterName, ex.Message.ToLanguageString() },
          { MethodTracingNamespaceNamePatternParameterName, ex.Message.ToLanguageString() },
          { MethodTracingClassNamePatternParameterName, ex.Message.ToLanguageString() },
          { MethodTracingMethodNamePatternParameterName, ex.Message.ToLanguageString() },
          { MethodTracingMethodMaxValueLengthParameterName, ex.Message.ToLanguageString() },
        };
      }
      return result;
    }

    #region Private

    /// <summary>
    /// Returns true only for a non-empty pattern that the .NET regex parser accepts. For example,
    /// ".*" gives true, "(" makes Match throw ArgumentException and gives false, and null or ""
    /// give false without any parse attempt. Matching against an empty input makes the parser
    /// compile the pattern while doing almost no matching work.
    /// </summary>
    private static bool isValidRegex(string regexPattern)
    {
      if (String.IsNullOrEmpty(regexPattern) == false)
      {
        try
        {
          System.Text.RegularExpressions.Regex.Match("", regexPattern);
          return true;
        }
        catch (ArgumentException)
        {
          return false;
        }
      }
      else return false;
    }

    #endregion

    #region Private (load, save)

    /// <summary>
    /// Returns null when the file is absent; otherwise it returns whatever Newtonsoft.Json makes of
    /// the text, and it throws on malformed JSON. Callers handle that differently:
    /// LoadCurrentConfiguration and GetSummary catch it, while TestCurrentConfiguration lets it
    /// through.
    /// </summary>
    private DiagnosticConfigurationData loadDiagnosticConfiguration()
    {
      DiagnosticConfigurationData diagnosticConfigurationData = null;

      string configFileName = this.getConfigFileName();
      if (this.fileSystem.FileExists(configFileName))
        diagnosticConfigurationData = Newtonsoft.Json.JsonConvert.DeserializeObject<DiagnosticConfigurationData>(this.fileSystem.ReadAllText(configFileName));

      return diagnosticConfigurationData;
    }

    /// <summary>
    /// Writes the whole configuration as indented JSON and reports the outcome as a value rather
    /// than an exception: null on success, or the exception message on any failure.
    /// </summary>
    private LanguageStringData saveDiagnosticConfiguration(DiagnosticConfigurationData diagnosticConfiguration)
    {
      try
      {
        string configFileName = this.getConfigFileName();
        // Path.GetDirectoryName drops the file name, so this call targets the containing folder
        // and runs before the write that needs it.
        this.fileSystem.CreateDirectory(Path.GetDirectoryName(configFileName), true);
        this.fileSystem.WriteAllText(configFileName, Newtonsoft.Json.JsonConvert.SerializeObject(diagnosticConfiguration, Newtonsoft.Json.Formatting.Indented));
        return null;
      }
      catch (Exception ex)
      {
        return ex.Message.ToLanguageString();
      }
    }

    /// <summary>
    /// Load and save both call this, so they always act on the same path.
    /// </summary>
    private string getConfigFileName()
    {
      // The file that every program reads at its start (Diagnostic).
      return Diagnostic.ConfigurationFile;
    }

    #endregion
  }
}
