/*
 * Turns a template's text into report output by running it as a script. Named report variables and
 * functions are merged over the built-in ones. Reusable procedures are cut out of library texts by
 * their {#proc …}{#endproc} markers and compiled, and then the document itself is compiled and
 * executed. Subclasses choose how procedure files are read and supply the format hooks: colour,
 * background, per-part and whole-result cleanup, the two converters and EmptyEndToken. These hooks
 * are handed to the script compiler as delegates. LoadScriptProcedures comes first, and its
 * dictionary then goes to ProcessDocument, which compiles the procedures and gives them globals
 * before it compiles the document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.data;
using welvanix.core.framework.report.interfaces;
using welvanix.core.framework.report.services.reportGenerator.scriptEngine;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.expressions.engine;

namespace welvanix.core.framework.report.services.reportGenerator
{
  internal abstract class ReportGenerator : IReportGenerator
  {
    protected readonly IConfigurationHandler globalConfigurationHandler;
    protected readonly IConfigurationHandler reportConfigurationHandler;
    protected readonly ServiceManager r;
    protected readonly Action<LanguageStringData> SetStatus;
    /// <summary>
    /// These three values are handed unchanged to every ScriptCompiler.Compile call in
    /// ProcessDocument.
    /// </summary>
    protected abstract bool EmptyEndToken { get; }
    protected abstract Func<string, string> ExpressionConverter { get; }
    protected abstract Func<string, string> ValueConverter { get; }
    public abstract void GenerateReport(string documentName, Stream templateStream, Stream reportStream, Dictionary<string, string> replacements, Stream[] procedureLibraryFileStreams, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions);
    /// <summary>
    /// Passed to the ScriptCompiler constructor; this class does not call it itself.
    /// </summary>
    protected Func<object, object> Clone { get; }
    protected ILogger Logger { get; }

    protected ReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler)
    {
      r = serviceManager;
      SetStatus = setStatus;
      this.globalConfigurationHandler = globalConfigurationHandler;
      this.reportConfigurationHandler = reportConfigurationHandler;
      Clone = clone;
      Logger = logger;
    }

    /// <summary>
    /// The default hooks leave text untouched. They are passed as delegates to every compiled
    /// script, so overriding one changes how scripts render colour, background and result parts.
    /// </summary>
    protected virtual string SetColor(string documentText, int textRgbColor)
    {
      return documentText;
    }

    protected virtual void SetBackground(StringBuilder result, int resultStartPosition, int textRgbColor, BackgroundScope scope)
    {
    }

    protected virtual string CleanupResultPart(string resultPart)
    {
      return resultPart;
    }

    protected StringBuilder ProcessDocument(string documentName, string document, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
      // Report variables overwrite built-in variables of the same name. Copying first leaves the
      // caller's builtinVariables dictionary unmodified.
      var fileGlobals = new Dictionary<string, object>(builtinVariables);
      foreach (var reportVariable in variables)
      {
        fileGlobals[reportVariable.Name] = reportVariable.Value;
      }
      // Report functions likewise replace built-ins of the same name in a copy, and the copy is
      // what scripts receive.
      var processingFunctions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>(builtinFunctions);
      var expressionCompiler = new ExpressionCompiler();
      foreach (var reportFunction in functions)
      {
        // Each expression is compiled once here, and the delegate below reuses it on every call.
        var functionExpression = expressionCompiler.CompileExpression(reportFunction.Expression);
        processingFunctions[reportFunction.Name] = delegate(IExpressionEvaluationEnvironment expEvaEnv, object[] parameters)
        {
          // Each call gets a fresh environment in which this delegate sets only the positional
          // parameters and the functions. The caller's environment argument is not used, so report
          // variables are not placed in it here.
          var scriptExpEvaEnv = new ExpressionEvaluationEnvironment(r);
          // Example: a function declared with parameters [a, b] and called with one argument
          // throws SyntaxErrorException before anything is evaluated.
          if (parameters.Length != reportFunction.Parameters.Length)
            throw new SyntaxErrorException("Parameter count mismatch!");
          for (int i = 0; i < parameters.Length; ++i)
            scriptExpEvaEnv.SetVariableValue(new ExpressionVariableData(reportFunction.Parameters[i], parameters[i]));
          // processingFunctions is read when the call runs, not when the delegate is built. So a
          // function can call itself and any report function registered after it in this loop.
          foreach (var function in processingFunctions)
            scriptExpEvaEnv.RegisterFunction(function.Key, function.Value);
          return functionExpression.EvaluateValue(scriptExpEvaEnv);
        };
      }
      var scriptCompiler = new ScriptCompiler(Clone, Logger);
      foreach (var scriptProcedure in scriptProcedures.Values)
      {
        // A procedure is compiled only while its DocumentScript is null, so a dictionary reused
        // across ProcessDocument calls keeps its compiled scripts. Each compile also receives the
        // full procedure dictionary.
        scriptProcedure.DocumentScript = scriptProcedure.DocumentScript ?? 
                                         scriptCompiler.Compile(r, "function " + scriptProcedure.Name, 
                                         scriptProcedure.DocumentText, globalConfigurationHandler, 
                                         reportConfigurationHandler, Logger, SetStatus, 
                                         ExpressionConverter, ValueConverter, scriptProcedures,
                                         SetColor, SetBackground, CleanupResultPart, EmptyEndToken);
        // Globals are reassigned on every call, even for procedures compiled earlier, so they see
        // this call's variables and functions.
        scriptProcedure.DocumentScript.SetGlobals(fileGlobals, processingFunctions);
      }
      var documentScript = scriptCompiler.Compile(r, documentName, document, globalConfigurationHandler, reportConfigurationHandler, Logger, SetStatus, 
        ExpressionConverter, ValueConverter, scriptProcedures, 
        SetColor, SetBackground, CleanupResultPart, EmptyEndToken);
      // When the document compiles to an empty script, the original text is returned and neither
      // Execute nor CleanupResultDocumentText runs.
      isDocumentUnchanged = documentScript.IsEmptyScript;
      if (isDocumentUnchanged)
        return new StringBuilder(document);
      documentScript.SetGlobals(fileGlobals, processingFunctions);
      // Globals are attached before execution, and the executed output then passes through the
      // CleanupResultDocumentText hook.
      var result = documentScript.Execute(null);
      result = CleanupResultDocumentText(result);
      return result;
    }

    protected virtual StringBuilder CleanupResultDocumentText(StringBuilder resultDocumentText)
    {
      return resultDocumentText;
    }

    /// <summary>
    /// Files are read in array order through the subclass's reader. A procedure name seen again, in
    /// the same file or a later one, replaces the earlier procedure.
    /// </summary>
    protected Dictionary<string, ScriptProcedureData> LoadScriptProcedures(Stream[] scriptProcedureFileStreams, Func<Stream, string> scriptProcedureReader)
    {
      var result = new Dictionary<string, ScriptProcedureData>();
      foreach (var scriptProcedureFileStream in scriptProcedureFileStreams)
      {
        var scriptProcedureFileContent = scriptProcedureReader(scriptProcedureFileStream);
        var scriptProcedures = extractScriptProcedures(scriptProcedureFileContent);
        foreach (var scriptProcedure in scriptProcedures)
          result[scriptProcedure.Name] = scriptProcedure;
      }
      return result;
    }

    private ScriptProcedureData[] extractScriptProcedures(string scriptProcedureFileContent)
    {
      var result = new List<ScriptProcedureData>();
      const string procedureStartPattern = "{#proc ";
      const string procedureEndPattern = "{#endproc}";
      // Example: "{#proc sum(a, b)}X{#endproc}" gives name "sum", parameters [a, b] and body "X".
      // The body runs from the end of the header to the next "{#endproc}".
      var scriptProcedureStart = scriptProcedureFileContent.IndexOf(procedureStartPattern, StringComparison.Ordinal);
      while (scriptProcedureStart >= 0)
      {
        var scriptProcedureValueEnd = getScriptProcedureValues(scriptProcedureFileContent, scriptProcedureStart + procedureStartPattern.Length, out var scriptProcedureName, out var scriptProcedureParameters);
        if (scriptProcedureValueEnd > 0)
        {
          var procedureEnd = scriptProcedureFileContent.IndexOf(procedureEndPattern, scriptProcedureValueEnd, StringComparison.Ordinal);
          if (procedureEnd > 0)
          {
            var scriptProcedureDocumentText = scriptProcedureFileContent.Substring(scriptProcedureValueEnd, procedureEnd - scriptProcedureValueEnd);
            result.Add(new ScriptProcedureData { Name = scriptProcedureName, Parameters = scriptProcedureParameters, DocumentText = scriptProcedureDocumentText });
            // The next search starts at the end marker, so text between procedures is ignored.
            scriptProcedureStart = scriptProcedureFileContent.IndexOf(procedureStartPattern, procedureEnd, StringComparison.Ordinal);
            continue;
          }
        }
        // A header that does not parse, or has no end marker after it, is skipped by searching
        // again just past its "{#proc " token.
        scriptProcedureStart = scriptProcedureFileContent.IndexOf(procedureStartPattern, scriptProcedureStart + procedureStartPattern.Length, StringComparison.Ordinal);
      }
      return result.ToArray();
    }

    /// <summary>
    /// Parses "name(p1, p2)}" starting at position. It returns the index just after the closing
    /// "}", or -1 if the header does not match. Example: for " sum(a, b)}" it sets name "sum" and
    /// parameters ["a","b"]. Procedure names need at least two characters, and "()" gives an empty parameter
    /// array.
    /// </summary>
    private int getScriptProcedureValues(string scriptProcedureFileContent, int position, out string name, out string[] parameters)
    {
      name = null;
      parameters = null;
      // Each match must start exactly at position, which is checked through match.Index, because
      // Regex.Match(string, int) would otherwise accept a later occurrence. The leading [\s]* lets
      // whitespace precede each token, and Trim then drops it.
      var nameRegex = new System.Text.RegularExpressions.Regex(@"[\s]*[\w_][\w_\d]+");
      var parameterRegex = new System.Text.RegularExpressions.Regex(@"[\s]*[\w_][\w_\d]*");
      var leftBracketRegex = new System.Text.RegularExpressions.Regex(@"[\s]*\(");
      var commaRegex = new System.Text.RegularExpressions.Regex(@"[\s]*,");
      var closingBracketRegex = new System.Text.RegularExpressions.Regex(@"[\s]*\)[\s]*}");
      var match = nameRegex.Match(scriptProcedureFileContent, position);
      if (!match.Success || match.Index != position)
        return -1;
      name = scriptProcedureFileContent.Substring(match.Index, match.Length).Trim();
      position = match.Index + match.Length;
      match = leftBracketRegex.Match(scriptProcedureFileContent, position);
      if (!match.Success || match.Index != position)
        return -1;
      var parameterList = new List<string>();
      position = match.Index + match.Length;
      match = parameterRegex.Match(scriptProcedureFileContent, position);
      // Parameters are read until one is not followed by a comma. The closing ")" and "}" must
      // then follow, with optional whitespace around the bracket.
      while (match.Success && match.Index == position)
      {
        parameterList.Add(scriptProcedureFileContent.Substring(match.Index, match.Length).Trim());
        position = match.Index + match.Length;
        match = commaRegex.Match(scriptProcedureFileContent, position);
        if (!match.Success || match.Index != position)
          break;
        position = match.Index + match.Length;
        match = parameterRegex.Match(scriptProcedureFileContent, position);
      }
      match = closingBracketRegex.Match(scriptProcedureFileContent, position);
      if (!match.Success || match.Index != position)
        return -1;
      parameters = parameterList.ToArray();
      return match.Index + match.Length;
    }
  }
}
