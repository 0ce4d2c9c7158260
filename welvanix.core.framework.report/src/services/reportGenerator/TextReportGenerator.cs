/*
 * Produces a plain-text report. It reads the template, applies literal string replacements, loads
 * script procedures from the library streams, runs the text through ProcessDocument and writes the
 * result to reportStream. Plain text needs no markup handling, so EmptyEndToken is true, both
 * converters return their input, and the colour, background and cleanup hooks keep the base
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.data;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator
{
  internal sealed class TextReportGenerator : ReportGenerator
  {
    protected override bool EmptyEndToken { get { return true; } }
    protected override Func<string, string> ExpressionConverter { get { return value => value; } }
    protected override Func<string, string> ValueConverter { get { return value => value; } }

    public TextReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, 
      Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, 
      IConfigurationHandler reportConfigurationHandler)
      : base(serviceManager, clone, logger, setStatus, globalConfigurationHandler, reportConfigurationHandler)
    {
    }

    public override void GenerateReport(string documentName, Stream templateStream, Stream reportStream, Dictionary<string, string> replacements, Stream[] procedureLibraryFileStreams, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions)
    {
      var encoding = Encoding.Default;
      string templateDocumentContent;
      // The reader defaults to UTF-8 with byte-order-mark detection and leaves templateStream
      // open. The encoding it reports is reused for writing.
      using (var streamReader = new StreamReader(templateStream, Encoding.UTF8, true, 32768, true))
      {
        encoding = streamReader.CurrentEncoding;
        templateDocumentContent = streamReader.ReadToEnd();
      }
      // Replacements act on the raw template before scripts are compiled, so a replacement value
      // can itself contain script markup.
      templateDocumentContent = processReplacements(templateDocumentContent, replacements);
      var scriptProcedures = LoadScriptProcedures(procedureLibraryFileStreams, readScriptProcedureFile);
      templateDocumentContent = ProcessDocument(documentName, templateDocumentContent, scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out var isDocumentUnchanged)
        .ToString();
      // The final true leaves reportStream open for the caller.
      using (var streamWriter = new StreamWriter(reportStream, encoding, 32768, true))
      {
        streamWriter.Write(templateDocumentContent);
      }
    }

    private string readScriptProcedureFile(Stream scriptProcedureFileStream)
    {
      // Disposing this reader also closes the procedure library stream.
      using (var streamReader = new StreamReader(scriptProcedureFileStream))
      {
        return streamReader.ReadToEnd();
      }
    }

    private string processReplacements(string document, Dictionary<string, string> replacements)
    {
      var result = new StringBuilder(document);
      // Replacements run in the dictionary's enumeration order, each over the output of the
      // previous one. If "A"→"B" is enumerated before "B"→"C", text "A" ends as "C".
      foreach (var replacementData in replacements)
      {
        result.Replace(replacementData.Key, replacementData.Value);
      }
      return result.ToString();
    }
  }
}
