/*
 * Generates Word reports. Text nodes of the document XML are combined before script processing,
 * procedure libraries are read from each archive's word/document.xml part, and colour, background
 * and result-part cleanup are delegated to WordReportHelper. After processing,
 * CleanupResultDocument walks the XML tree to drop empty proofing markers and empty runs and to
 * strip {#remove} markers from text.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Xml;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.data;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator
{
  internal sealed class WordReportGenerator : OfficeReportGenerator
  {
    private readonly WordReportHelper wordReportHelper = new WordReportHelper();

    public WordReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler)
      : base(serviceManager, clone, logger, setStatus, globalConfigurationHandler, reportConfigurationHandler)
    {
    }

    protected override string SetColor(string documentText, int textRgbColor)
    {
      return wordReportHelper.SetColor(documentText, textRgbColor);
    }

    protected override void SetBackground(StringBuilder result, int resultStartPosition, int backgroundRgbColor, BackgroundScope scope)
    {
      wordReportHelper.SetBackground(result, resultStartPosition, backgroundRgbColor, scope);
    }

    protected override XmlDocument ProcessDocument(string documentName, XmlDocument document, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
      // The document goes through CombineTextNodes before the base processing. Procedure documents
      // get the same treatment in PrepareScriptProcedureDocument.
      return base.ProcessDocument(documentName, CombineTextNodes(document), scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out isDocumentUnchanged);
    }

    protected override ZipArchiveEntry[] GetScriptProcedureFileEntries(ZipArchive zipArchive)
    {
      // Only the main document part is read for procedures, and an archive without it contributes
      // none.
      var scriptProcedureEntry = zipArchive.GetEntry("word/document.xml");
      if (scriptProcedureEntry == null)
        return Array.Empty<ZipArchiveEntry>();
      return new [] { scriptProcedureEntry };
    }

    protected override XmlDocument PrepareScriptProcedureDocument(XmlDocument scriptProcedureDocument)
    {
      return CombineTextNodes(scriptProcedureDocument);
    }


    protected override string CleanupResultPart(string resultPart)
    {
      return wordReportHelper.CleanupResultPart(resultPart);
    }


    protected override void CleanupResultDocument(XmlDocument document)
    {
      cleanupResultDocument(document.DocumentElement);
    }

    /// <summary>
    /// The switch tests the parent node's name, so the same branch applies at every child index.
    /// Property nodes (w:pPr, w:rPr, w:tblPr, w:trPr, w:tcPr) skip all children without recursing,
    /// w:t only edits its text, and other nodes recurse into each child.
    /// </summary>
    private void cleanupResultDocument(XmlNode node)
    {
      if (node.ChildNodes.Count == 0)
        return;
      for (var i = 0; i < node.ChildNodes.Count; i++)
      {
        switch (node.Name)
        {
          case "w:pPr":
            continue;
          case "w:rPr":
            continue;
          case "w:tblPr":
            continue;
          case "w:trPr":
            continue;
          case "w:tcPr":
            continue;
          case "w:p":
            // An adjacent spellStart/spellEnd pair encloses nothing, so both are deleted. The
            // later one goes first so that index i still points at the earlier one.
            if (i < node.ChildNodes.Count - 1 && node.ChildNodes[i].Name.Equals("w:proofErr", StringComparison.Ordinal) &&
              node.ChildNodes[i].Attributes?.GetNamedItem("w:type")?.Value.Equals("spellStart", StringComparison.Ordinal) == true &&
              node.ChildNodes[i + 1].Name.Equals("w:proofErr", StringComparison.Ordinal) &&
              node.ChildNodes[i + 1].Attributes?.GetNamedItem("w:type")?.Value.Equals("spellEnd", StringComparison.Ordinal) == true)
            {
              node.RemoveChild(node.ChildNodes[i + 1]);
              node.RemoveChild(node.ChildNodes[i]);
              // Stepping back two, but not below -1 so that the next index is 0, lets the loop's
              // i++ recheck children that may now form a new pair.
              i = Math.Max(i - 2, -1);
              continue;
            }
            // A run with no text is removed only when its paragraph still has text elsewhere and
            // the run holds no tab, break, field character, drawing or alternate content.
            // Paragraphs whose text is all empty keep their runs.
            if (node.ChildNodes[i].Name.Equals("w:r", StringComparison.Ordinal) && string.IsNullOrEmpty(node.ChildNodes[i].InnerText) && !string.IsNullOrEmpty(node.InnerText) &&
                !containsProtectedChildNodes(node.ChildNodes[i]))
            {
              node.RemoveChild(node.ChildNodes[i]);
              // Decrementing i makes the next pass look at the child that moved into this slot.
              i--;
              continue;
            }
            // Children that are kept fall through to the recursive call.
            break;
          case "w:t":
            // Every {#remove} marker is stripped from the text, and the node is not recursed into.
            if (!node.InnerText.Contains("{#remove}"))
              continue;
            node.InnerText = node.InnerText.Replace("{#remove}", string.Empty);
            continue;
        }
        cleanupResultDocument(node.ChildNodes[i]);
      }
    }

    /// <summary>
    /// These child elements carry content with no inner text, so a run holding one is kept even
    /// when its text is empty.
    /// </summary>
    private bool containsProtectedChildNodes(XmlNode node)
    {
      foreach (XmlNode childNode in node.ChildNodes)
      {
        if (childNode.Name.Equals("w:tab", StringComparison.Ordinal) ||
            childNode.Name.Equals("w:br", StringComparison.Ordinal) ||
            childNode.Name.Equals("w:fldChar", StringComparison.Ordinal) ||
            childNode.Name.Equals("w:drawing", StringComparison.Ordinal) ||
            childNode.Name.Equals("mc:AlternateContent", StringComparison.Ordinal))
          return true;
      }
      return false;
    }
  }
}
