/*
 * Runs an interactive console configuration pass over every unit the configuration manager
 * reports, in ascending Order. For each unit it builds starting values from defaults, stored
 * settings and command-line parameters, then checks each parameter with its validator. If editing
 * was not requested and every check passes, it runs the unit's combined test-and-save; a failure
 * leads to prompting every parameter again until the test passes. The --edit switch forces a
 * prompt for every parameter, and --exitOnError ends the process with the number of failures
 * instead of prompting. Output is localized, word-wrapped by the writeLine helpers, and the test
 * phase shows a spinner driven by two callbacks that share a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.main
  {
  /// <summary>
  /// Registered as the IProgram by Program.GetInternalServices; Run is the entry point and the
  /// private methods handle one unit at a time.
  /// </summary>
  public sealed class ConfigurationProgramService : Service, IProgram
    {
    /// <summary>
    /// Both test-phase callbacks lock on this, so a status line and a spinner update never
    /// interleave on the console if they are raised concurrently.
    /// </summary>
    private readonly object consoleAccess = new();
    /// <summary>
    /// Set by InitiateShutdown and read only between units in Run, so a unit already being
    /// configured, prompts included, runs to completion.
    /// </summary>
    private          bool   shutDown      = false;

    /// <summary>
    /// None of the injected fields is assigned in this class; they are expected to be filled
    /// through the InjectedService attribute before Run uses them.
    /// </summary>
    [InjectedService(RunLevel.Run)]
    private ILanguageStrings languageStrings;

    [InjectedService(RunLevel.Run)]
    private ICommandLine commandLine;

    [InjectedService(RunLevel.Run)]
    private IConsole      console;

    [InjectedService(RunLevel.Run)]
    private IConfigurationManager configurationManager;

    [InjectedService(RunLevel.Run)]
    private IClone clone;

    #region Implementation of IProgram

    public bool IsServiceProgram => false;

    public void InitiateShutdown()
      {
      this.shutDown = true;
      }

    protected override void Run()
      {
      // Sorting in place by Order makes unit order independent of the order the manager returns
      // them in; Array.Sort is not stable, so units with equal Order have no defined relative
      // order.
      IUnitConfiguration[] unitConfigurations = this.configurationManager.GetUnitConfigurations();

      Array.Sort(unitConfigurations,
                 delegate(IUnitConfiguration uc1,
                          IUnitConfiguration uc2)
                   {
                   return uc1.Order.CompareTo(uc2.Order);
                   });

      foreach (IUnitConfiguration unitConfiguration in unitConfigurations)
        {
        // The flag is checked before each unit, never during one.
        if (this.shutDown)
          {
          break;
          }

        this.configureUnit(unitConfiguration);
        }
      }

    #endregion


    #region Private methods

    /// <summary>
    /// Handles one unit: banner, loading, validation, an optional immediate test-and-save, the edit
    /// loop, and the exit path for --exitOnError. A null result means the parameter or unit check
    /// passed; any non-null LanguageStringData is a failure message.
    /// </summary>
    private void configureUnit(IUnitConfiguration unitConfiguration)
      {
      this.console.WriteLine("############################################################");
      this.console.WriteLine("#### " + this.getCultureString(100,
                                                             unitConfiguration.Name));
      this.console.WriteLine("############################################################");
      this.console.WriteLine(string.Empty);

      // Both switches are matched case-insensitively against the raw argument list, so --EDIT also
      // counts; they are read again for every unit.
      Boolean editConfiguration = this.commandLine.Arguments.Any(arg => arg.Equals("--edit",
                                                                                   StringComparison.OrdinalIgnoreCase));
      Boolean exitOnError       = this.commandLine.Arguments.Any(arg => arg.Equals("--exitOnError",
                                                                                   StringComparison.OrdinalIgnoreCase));

      // defaultConfiguration holds the loaded starting point, not only the unit's defaults; it
      // stays untouched so that a failed round can restart from a fresh clone of it.
      Dictionary<string,
                 Object> defaultConfiguration = this.loadUnitConfiguration(unitConfiguration);
      Dictionary<String,
                 Object> configuration = this.clone.CloneObject(defaultConfiguration);
      // Each parameter's validator runs once against the clone and receives the whole dictionary,
      // so it can check one value against others; ToDictionary throws if two parameters share a
      // Name.
      Dictionary<String,
                 LanguageStringData> testResults = unitConfiguration.Parameters.Values
                                                                    .Select(parameter => new KeyValuePair<String,
                                                                                LanguageStringData>(
                                                                             parameter.Name,
                                                                             parameter.Validator(configuration[parameter.Name],
                                                                                                 configuration)))
                                                                    .ToDictionary(kvp => kvp.Key,
                                                                                kvp => kvp.Value);

      // Without --edit and with every validator passing, the unit is tested and saved at once; if
      // that succeeds, the loop below is skipped and no prompt appears.
      if (!editConfiguration && testResults.Values.All(s => s == null))
        {
        testResults = this.testAndSaveUnitConfiguration(unitConfiguration,
                                                        configuration);
        }

      // A round runs while editing is forced or any result has failed, but never when
      // --exitOnError is set and a failure exists. Trace with no switches: the test fails once, so
      // the loop shows the failures, prompts every parameter and tests again; if that passes,
      // every result is null and editing is off, so the loop ends.
      while (!(exitOnError && testResults.Values.Any(result => result != null)) &&
             (editConfiguration || testResults.Values.Any(result => result != null)))
        {
        // A failure, whether from validation or from the test, is shown once. The round then
        // becomes a full edit that starts again from the loaded values, so the values typed in the
        // failed round are discarded.
        if (!editConfiguration && testResults.Values.Any(result => result != null))
          {
          this.writeUnitTestResults(unitConfiguration,
                                    configuration,
                                    testResults);
          editConfiguration = true;
          configuration     = this.clone.CloneObject(defaultConfiguration);
          }

        // Parameters are prompted in the unit's dictionary order; a validator that reads another
        // parameter sees that parameter's new value only if it was prompted earlier.
        foreach (KeyValuePair<String,
                              ConfigurationParameterData> configurationParameter in unitConfiguration.Parameters)
          {
          this.editAndValidateUnitConfigurationParameter(configuration,
                                                         testResults,
                                                         editConfiguration,
                                                         configurationParameter.Key,
                                                         configurationParameter.Value);
          }

        // Reset so that the next round runs only if this test fails, in which case the branch
        // above forces a full edit again.
        editConfiguration = false;
        this.console.WriteLine("============================================================");
        testResults = this.testAndSaveUnitConfiguration(unitConfiguration,
                                                        configuration);
        }


      // With --exitOnError the process ends here on any failure, whether from validation (the loop
      // was never entered) or from the test; two failing entries give exit code 2. A unit without
      // failures falls through to the next one.
      if (exitOnError)
        {
        if (testResults.Values.Any(result => result != null))
          {
          this.writeUnitTestResults(unitConfiguration,
                                    configuration,
                                    testResults);
          int errorCount = testResults.Values.Count(result => result != null);
          Console.WriteLine($"Exit configuration with {errorCount} error(s).");
          Environment.Exit(errorCount);
          }
        }

      this.console.WriteLine(string.Empty);
      }

    private Dictionary<String,
                       Object> loadUnitConfiguration(IUnitConfiguration unitConfiguration)
      {
      Dictionary<String,
                 Object> configuration = unitConfiguration.CreateDefaultConfiguration();
      Dictionary<String,
                 Object> currentConfiguration;

      try
        {
        currentConfiguration = unitConfiguration.LoadCurrentConfiguration();
        }
      catch (Exception)
        {
        // Settings that cannot be read (e.g. their storage service is not reachable) count as none
        // stored, as the units that catch this themselves return; the test then reports the failure.
        currentConfiguration = new Dictionary<String, Object>();
        }

      // Stored keys are copied over the defaults, including keys the defaults do not contain.
      foreach (var name in currentConfiguration.Keys)
        {
        configuration[name] = currentConfiguration[name];
        }

      foreach (var parameter in unitConfiguration.Parameters)
        {
        String commandLineValue = this.commandLine.GetParameterValue(parameter.Value.Name,
                                                                     null);

        // A null result, the default passed above, leaves the loaded value in place; a given value
        // is parsed with the parameter's own ConvertFromString.
        if (commandLineValue != null)
          {
          configuration[parameter.Key] = parameter.Value.ConvertFromString(commandLineValue);
          }
        }

      return configuration;
      }

    /// <summary>
    /// Prints each failure as a framed block: a heading with the parameter's label and current
    /// value, or the unit name for a unit-level result, then the localized message in error
    /// colours, wrapped at 48 columns.
    /// </summary>
    private void writeUnitTestResults(IUnitConfiguration            unitConfiguration,
                                      Dictionary<String, Object>    configuration,
                                      Dictionary<String, LanguageStringData> testResults)
      {
      foreach (KeyValuePair<String, LanguageStringData> testResult in testResults.Where(kvp => kvp.Value != null))
        {
        this.console.WriteLine("  ----------------------------------------------------------");

        // A result under a key that is no parameter is the unit's own (License: the storage's
        // refusal of the file).
        if (!unitConfiguration.Parameters.ContainsKey(testResult.Key))
          {
          this.console.WriteLine("  " + unitConfiguration.Name + ":");
          }
        else
          {
          // A hidden value shows as five dots when set and as empty parentheses when empty, so the
          // text of a secret never reaches the console.
          this.console.WriteLine("  " + this.languageStrings.GetLanguageString(unitConfiguration.Parameters[testResult.Key].Label,
                                                                              CultureInfo.CurrentUICulture) + " (" + (unitConfiguration.Parameters[testResult.Key].HideInputValue
                                                                                                                       ? String.IsNullOrEmpty(unitConfiguration.Parameters[testResult.Key].ConvertToString(configuration[testResult.Key]))
                                                                                                                           ? string.Empty
                                                                                                                           : "•••••"
                                                                                                                       : unitConfiguration.Parameters[testResult.Key].ConvertToString(configuration[testResult.Key])) + "):");
          }
        // This writes the indent that the coloured writeLine expects on the first line; it repeats
        // the same two-space prefix on continuation lines.
        this.console.Write("  ");
        this.writeLine(ConsoleColor.Yellow,
                       ConsoleColor.DarkRed,
                       this.languageStrings.GetLanguageString(testResult.Value,
                                                              CultureInfo.CurrentUICulture),
                       "  ",
                       48);
        }

      this.console.WriteLine("  ----------------------------------------------------------");
      this.console.WriteLine(string.Empty);
      }

    /// <summary>
    /// Prompts one parameter until its validator accepts the value. With forceEdit there is at
    /// least one prompt; otherwise a failure already in testResults is shown first without running
    /// the validator again, and a parameter with no failure is validated once and skipped if it
    /// passes.
    /// </summary>
    private void editAndValidateUnitConfigurationParameter(Dictionary<String, Object>    configuration,
                                                           Dictionary<String, LanguageStringData> testResults,
                                                           bool                          forceEdit,
                                                           string                        parameterName,
                                                           ConfigurationParameterData    configurationParameter)
      {
      Boolean             editConfiguration = forceEdit;
      LanguageStringData? testResult        = null;

      if (testResults != null)
        {
        testResults.TryGetValue(parameterName,
                                out testResult);
        }

      // The ??= runs the validator only when no message is pending; testResult is cleared after
      // each input, so the next check validates the new value against the whole configuration.
      while (editConfiguration ||
             (testResult ??= configurationParameter.Validator(configuration[parameterName],
                                                              configuration)) != null)
        {
        editConfiguration = false;
        this.console.WriteLine("============================================================");
        this.console.Write(this.languageStrings.GetLanguageString(configurationParameter.Label,
                                                                  CultureInfo.CurrentUICulture) + " ");

        if (configurationParameter.Description != null)
          {
          this.console.WriteLine(string.Empty);
          this.console.WriteLine("------------------------------------------------------------");
          this.writeLine(this.languageStrings.GetLanguageString(configurationParameter.Description,
                                                                CultureInfo.CurrentUICulture));
          this.console.WriteLine("------------------------------------------------------------");
          }

        if (testResult != null)
          {
          this.writeLine(ConsoleColor.Yellow,
                         ConsoleColor.DarkRed,
                         this.languageStrings.GetLanguageString(testResult,
                                                                CultureInfo.CurrentUICulture));
          this.console.WriteLine("------------------------------------------------------------");
          }

        // The current value is shown in brackets as the answer that empty input keeps, masked the
        // same way as in writeUnitTestResults.
        this.console.Write("[" + (configurationParameter.HideInputValue
                                    ? String.IsNullOrEmpty(configurationParameter.ConvertToString(configuration[parameterName]))
                                        ? string.Empty
                                        : "•••••"
                                    : configurationParameter.ConvertToString(configuration[parameterName])) + "] ");
        // Hidden parameters are read through ReadPassword rather than ReadLine.
        String configurationValue = configurationParameter.HideInputValue
                                      ? this.console.ReadPassword()
                                      : this.console.ReadLine();

        this.console.WriteLine(string.Empty);

        // Empty input keeps the current value by passing it through ConvertToString and then
        // ConvertFromString, so the parameter's conversion must accept its own output.
        if (String.IsNullOrEmpty(configurationValue))
          {
          configurationValue = configurationParameter.ConvertToString(configuration[parameterName]);
          }

        configuration[parameterName] = configurationParameter.ConvertFromString(configurationValue);
        testResult                   = null;
        }
      }

    /// <summary>
    /// Runs the unit's test-and-save with live feedback and returns its results; these may hold
    /// keys other than parameter names, for unit-level checks. On success it also prints a summary
    /// of the saved configuration.
    /// </summary>
    private Dictionary<String, LanguageStringData?> testAndSaveUnitConfiguration(IUnitConfiguration unitConfiguration,
                                                                      Dictionary<String, Object> configuration)
      {
      // Records which half-second buckets of elapsed time have already advanced the spinner, so
      // repeated progress calls within one bucket do not turn it.
      HashSet<int> dottedTimes = new HashSet<int>();

      this.console.WriteLine(this.getCultureString(101,
                                                   unitConfiguration.Name));
      this.console.Write("- Testing configuration ...");
      int nextActivityIndex = 0;
      string[] activityCharacters = new[]
                                    {
                                    "|",
                                    "/",
                                    "-",
                                    "\\"
                                    };
      
      // A status message overwrites the current line: a carriage return, the current spinner
      // character, the text cut to 60 characters, then spaces up to 60 columns to clear what is
      // left of a longer earlier message. Level 0 is shown in yellow on dark red, level 1 in black
      // on yellow, and other levels without colour.
      unitConfiguration.StatusMessageProcessor = (level, message) =>
                                                 {
                                                 String text = this.languageStrings.GetLanguageString(message,
                                                                                         CultureInfo.CurrentUICulture);

                                                 text = text.Substring(0,
                                                                       Math.Min(60,
                                                                                text.Length));
                                                   lock (consoleAccess)
                                                     {
                                                     this.console.Write("\r" + activityCharacters[nextActivityIndex] + " ");
                                                     switch (level)
                                                       {
                                                       case 0:
                                                         this.console.Write(ConsoleColor.Yellow, ConsoleColor.DarkRed, text);
                                                         break;  
                                                       case 1:
                                                         this.console.Write(ConsoleColor.Black, ConsoleColor.Yellow, text);
                                                         break;
                                                       default:
                                                         this.console.Write(text);
                                                         break;
                                                       }

                                                     this.console.Write(string.Empty.PadLeft(60 - text.Length));
                                                     }
                                                 };
      Dictionary<String, LanguageStringData?> testResult = unitConfiguration.TestAndSaveConfiguration(
                                                             configuration,
                                                             delegate(TimeSpan timeSpan)
                                                               {
                                                               // Example: a call at 1200 ms falls into bucket 2;
                                                               // the first call in that bucket advances the
                                                               // spinner, and a later one at 1300 ms does nothing.
                                                               // Convert.ToInt32 rounds, so 1499.6 ms becomes 1500
                                                               // and opens bucket 3.
                                                               if (dottedTimes.Add(System.Convert.ToInt32(timeSpan.TotalMilliseconds) / 500))
                                                                 {
                                                                 // Both callbacks capture nextActivityIndex; taking
                                                                 // it modulo 4 keeps it inside activityCharacters.
                                                                 nextActivityIndex = (nextActivityIndex + 1) % 4;
                                                                 lock (consoleAccess)
                                                                   {
                                                                   this.console.Write("\r" + activityCharacters[nextActivityIndex]);
                                                                   }
                                                                 }
                                                               });
      
      // Overwrites the spinner character on the status line before the verdict is written.
      this.console.Write("\r-> ");

      // The localized prefix can be at most 46 characters, since PadRight throws on a negative
      // width. For a 10-character prefix, the colon is padded to 36, so the line fills 46 columns.
      if (testResult.Values.Any(s => s != null))
        {
        String prefix = this.getCultureString(151);
        this.writeError(string.Empty,
                        prefix,
                        ":".PadRight(46 - prefix.Length) + Environment.NewLine);
        }
      else
        {
        String prefix = this.getCultureString(150);
        this.writeSuccess(string.Empty,
                          prefix,
                          string.Empty.PadRight(46 - prefix.Length) + Environment.NewLine);
        this.console.WriteLine("============================================================");

        // The summary appears only after a successful test and is built from the configuration
        // that was just saved.
        foreach (SummaryData summaryData in unitConfiguration.GetSummary(configuration))
          {
          this.console.WriteLine(this.languageStrings.GetLanguageString(summaryData.Name,
                                                                        CultureInfo.CurrentUICulture) + ":");

          this.writeLine(this.languageStrings.GetLanguageString(summaryData.Value,
                                                                CultureInfo.CurrentUICulture));
          this.console.WriteLine("------------------------------------------------------------");
          }
        }

      return testResult;
      }

    /// <summary>
    /// Word-wraps plain text at 50 columns, splitting on spaces and dropping empty words, so runs
    /// of spaces collapse. A word that does not fit starts a new line; a word longer than the limit
    /// is never split and, if it comes first, follows an empty line. Empty text prints only a line
    /// break.
    /// </summary>
    private void writeLine(String text)
      {
      String[] parts = text.Split(new[]
                                  {
                                  ' '
                                  },
                                  StringSplitOptions.RemoveEmptyEntries);
      int     currentLineLength = 0;

      foreach (string part in parts)
        {
        if (currentLineLength + part.Length + 1 > 50)
          {
          this.console.WriteLine(string.Empty);
          currentLineLength = 0;
          }
        else if (currentLineLength > 0)
          {
          this.console.Write(" ");
          }

        currentLineLength += part.Length;
        this.console.Write(part);
        }

      this.console.WriteLine(string.Empty);
      }

    /// <summary>
    /// Coloured variant that writes linePrefix at the start of each continuation line. The first
    /// line's prefix must already be on the console, because the length counter starts at its
    /// length. Separating spaces are coloured and the prefix is not; a null prefix counts as empty.
    /// </summary>
    private void writeLine(ConsoleColor foregroundColor,
                           ConsoleColor backgroundColor,
                           String       text,
                           String       linePrefix     = null,
                           int          maxLineLength  = 50)
      {
      String[] parts = text.Split(new[]
                                  {
                                  ' '
                                  },
                                  StringSplitOptions.RemoveEmptyEntries);

      linePrefix ??= string.Empty;
      int currentLineLength = linePrefix.Length;

      foreach (string part in parts)
        {
        if (currentLineLength + part.Length + 1 > maxLineLength)
          {
          this.console.WriteLine(string.Empty);
          this.console.Write(linePrefix);
          currentLineLength = linePrefix.Length;
          }
        else if (currentLineLength > linePrefix.Length)
          {
          this.console.Write(foregroundColor, 
                             backgroundColor,
                             " ");
          }

        currentLineLength += part.Length;
        this.console.Write(foregroundColor, 
                           backgroundColor,
                           part);
        }

      this.console.WriteLine(string.Empty);
      }

    private void writeSuccess(String prefix,
                              String message,
                              String suffix)
      {
      this.writeMessage(ConsoleColor.White, ConsoleColor.DarkGreen, prefix, message, suffix);
      }

    private void writeError(String prefix,
                            String message,
                            String suffix)
      {
      this.writeMessage(ConsoleColor.Yellow, ConsoleColor.DarkRed, prefix, message, suffix);
      }

    /// <summary>
    /// Only the message is coloured; the prefix and the suffix, which carry padding and line
    /// breaks, are written without colours.
    /// </summary>
    private void writeMessage(ConsoleColor foregroundColor,
                              ConsoleColor backgroundColor,
                              String prefix,
                              String message,
                              String suffix)
      {
      this.console.Write(prefix);
      this.console.Write(foregroundColor,
                         backgroundColor, 
                         message);
      this.console.Write(suffix);
      }

    /// <summary>
    /// Turns a numeric resource id and its format parameters into a language string and resolves it
    /// for the current UI culture.
    /// </summary>
    private String getCultureString(int languageResourceId,
                                    params object[] parameters)
      {
      return this.languageStrings.GetLanguageString(languageResourceId.ToLanguageString(parameters),
                                                    CultureInfo.CurrentUICulture);
      }

    #endregion
    }
  }
