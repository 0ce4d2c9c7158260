/*
 * Base for generators that treat the template as a zip package of XML parts. GenerateReport loads
 * the script procedures, then copies the template archive entry by entry into a new report
 * archive. XML parts go through the replacements and the XML report processing, nested .xlsx
 * packages are handled recursively by a fresh ExcelReportGenerator, and other entries are copied
 * unchanged. Subclasses hook in through PrepareGeneration, SkipEntryProcessing, ProcessDocument
 * and the script procedure hooks. CombineTextNodes lets them merge text split across several runs
 * of one paragraph, so that each brace token ends up in a single text node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.data;
using welvanix.core.framework.report.interfaces;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator;

internal abstract class OfficeReportGenerator: XmlReportGenerator
{
    /// <summary>
    /// Kept so that nested workbooks can be generated with the same service manager.
    /// </summary>
    protected readonly ServiceManager serviceManager;

    protected OfficeReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler): base(serviceManager, clone, logger, setStatus, globalConfigurationHandler, reportConfigurationHandler)
    {
        this.serviceManager = serviceManager;
    }

    public override void GenerateReport(string documentName, Stream templateStream, Stream reportStream, Dictionary<string, string> replacements, Stream[] procedureLibraryFileStreams, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions)
    {
        // ReadScriptProcedureFile is passed so that each procedure library stream is read as a zip
        // package. The overall unchanged flag is discarded.
        processDocument(templateStream, reportStream, replacements, LoadScriptProcedures(procedureLibraryFileStreams, ReadScriptProcedureFile), variables, functions, builtinVariables, builtinFunctions, out _);
    }

    /// <summary>
    /// Returning true leaves the entry out of the report archive entirely, not just unprocessed.
    /// </summary>
    protected virtual bool SkipEntryProcessing(string zipArchiveEntryFullName)
    {
        return false;
    }
    
    /// <summary>
    /// Called once with the template archive before any entry is processed.
    /// </summary>
    protected virtual void PrepareGeneration(ZipArchive zipArchive)
    {
    }
    
    private void processDocumentContent(string fileName, Stream templateEntryStream, Stream reportEntryStream, Dictionary<string, string> replacements, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
        // Only .xml names are processed. For any other name nothing is written to the report entry
        // and the flag stays true.
        isDocumentUnchanged = true;
        if ((Path.GetExtension(fileName)?.ToLower() ?? string.Empty).Equals(@".xml"))
        {
            var document = new XmlDocument();
            document.Load(templateEntryStream);
            // Order matters here: ProcessDocument, which subclasses override, receives the
            // document returned by ProcessReplacements.
            document = ProcessReplacements(document, replacements);
            document = ProcessDocument(fileName, document, scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out isDocumentUnchanged);
            // The status message is sent only when processing reported a change, but the document
            // is saved either way.
            if (!isDocumentUnchanged)
            {
                SetStatus?.Invoke(new LanguageStringData
                {
                    Strings = new Dictionary<string, string>
                    {
                        {@"en-US", @"Save cleaned report document ..."},
                        {@"en-GB", @"Save cleaned report document ..."},
                        {@"de-DE", @"Bereinigtes Report-Dokument speichern ..."}
                    }
                });
            }
            document.Save(reportEntryStream);
        }
    }

    /// <summary>
    /// Merges each brace token spread over several t elements of a paragraph into the first of
    /// those elements and removes the runs that held the rest. A paragraph (p) boundary resets the
    /// merge, so tokens never join across paragraphs.
    /// </summary>
    protected XmlDocument CombineTextNodes(XmlDocument document)
    {
        XmlNode firstTextNode = null;
        combineTextNodes(document.DocumentElement, ref firstTextNode);
        return document;
    }

    /// <summary>
    /// firstTextNode is the t element currently collecting text, shared by reference across the
    /// whole recursive walk. It is null while no open token is pending.
    /// </summary>
    private void combineTextNodes(XmlNode node, ref XmlNode firstTextNode)
    {
        switch (node.LocalName)
        {
            case @"t":
                {
                    if (firstTextNode is not null)
                    {
                        // A space is inserted in three cases: a closed token followed by a letter
                        // or digit, a letter or digit followed by a {# token, or empty appended
                        // text. So "{a}" + "b" gives "{a} b", while "{#na" + "me}" gives
                        // "{#name}".
                        firstTextNode.InnerText += (firstTextNode.InnerText.EndsWith("}", StringComparison.Ordinal) && node.InnerText.Length > 0 && char.IsLetterOrDigit(node.InnerText[0]) || firstTextNode.InnerText.Length > 0 && char.IsLetterOrDigit(firstTextNode.InnerText.Last()) && node.InnerText.StartsWith("{#", StringComparison.Ordinal) || node.InnerText.Length == 0 ? " " : string.Empty) + node.InnerText;

                        // The merged t's parent, its run, is removed from its own parent. The walk
                        // continues because each level iterates over a copied child array.
                        node.ParentNode?.ParentNode?.RemoveChild(node.ParentNode);
                    }

                    else if (node.InnerText.LastIndexOf("{", StringComparison.Ordinal) >= 0 && (node.InnerText.LastIndexOf("}", StringComparison.Ordinal) > node.InnerText.IndexOf("{", StringComparison.Ordinal) || node.ParentNode?.ParentNode?.InnerText.LastIndexOf("}", StringComparison.Ordinal) > node.ParentNode?.ParentNode?.InnerText.LastIndexOf("{", StringComparison.Ordinal)))
                    {
                        // Collection starts at a t containing { in either of two cases. Either a }
                        // follows the node's first {, or the grandparent's text has a } after its
                        // last {, meaning the token closes in a later run.
                        firstTextNode = node;
                    }
                    else if (node.InnerText.IndexOf("{#", StringComparison.Ordinal) >= 0)
                    {
                        // A {# opening with no closing brace in the node or in its grandparent's
                        // text cannot be merged, so the walk stops with an exception.
                        throw new Exception(@"Closing not found within current paragraph! Current node: " + node.InnerText + @", Parent node: " + node.ParentNode?.InnerText);
                    }

                    break;
                }
            case @"p":
                // Each paragraph starts with no pending token.
                firstTextNode = null;
                break;
        }
        
        if (firstTextNode is not null)
        {
            string nodeText = firstTextNode.InnerText;
            // Once the last { group in the collected text is closed, collecting stops, so the next
            // t with a { starts a new merge.
            if (containsCompleteTokens(nodeText))
            {
                firstTextNode = null;
            }
        }
        
        foreach (XmlNode childNode in node.ChildNodes.OfType<XmlNode>().ToArray())
        {
            combineTextNodes(childNode, ref firstTextNode);
        }
    }

    /// <summary>
    /// Returns true only when the last group opened by { closes back to level 0. "{a}" and "{a} x"
    /// give true; "{a} {b", "{a{b}" and text without braces give false. Surplus } characters clamp
    /// the level at 0 instead of letting it go negative.
    /// </summary>
    private bool containsCompleteTokens(string text)
    {
        bool hasToken = false;
        int i = 0;

        int level = 0;
        while (i < text.Length)
        {
            while (i < text.Length && text[i] != '{')
            {
                i++;
            }

            if (i >= text.Length)
            {
                return hasToken;
            }

            hasToken = false;
            for (; !hasToken && i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '{':
                        level++;
                        break;

                    case '}':
                        {
                            level--;
                            if (level == 0)
                            {
                                hasToken = true;
                            }
                            else if (level < 0)
                            {
                                level = 0;
                            }

                            break;
                        }
                }
            }
        }

        return hasToken;
    }
    
    /// <summary>
    /// Only elements whose local name is t or v, whatever their prefix, are included by this
    /// override.
    /// </summary>
    protected override bool IncludeNode(XmlNode node)
    {
        return node.LocalName.Equals("t") || node.LocalName.Equals("v");
    }

    private void processDocument(Stream templateStream, Stream reportStream, Dictionary<string, string> replacements, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
        isDocumentUnchanged = true;
        // The template archive is disposed together with its stream. The report archive is opened
        // with leaveOpen, so the caller's report stream stays usable; disposing the archive at the
        // end writes it out.
        using var templateArchive = new ZipArchive(templateStream, ZipArchiveMode.Read);
        using var reportArchive = new ZipArchive(reportStream, ZipArchiveMode.Create, true);
        // Runs before the loop so that subclass state, such as the Excel shared-string list, is
        // ready for every entry.
        PrepareGeneration(templateArchive);
        foreach (ZipArchiveEntry officeFileEntry in templateArchive.Entries)
        {
            if (SkipEntryProcessing(officeFileEntry.FullName))
            {
                continue;
            }
            
            ZipArchiveEntry officeFileOutputEntry = reportArchive.CreateEntry(officeFileEntry.FullName);

            using Stream officeFileInputEntryStream = officeFileEntry.Open();
            using Stream officeFileOutputEntryStream = officeFileOutputEntry.Open();
            // The extension is taken from the full entry path. "word/document.xml" gives .xml and
            // is processed, while "_rels/.rels" gives .rels and is copied as is.
            switch (Path.GetExtension(officeFileEntry.FullName).ToLower())
            {
                case @".xlsx":
                    var excelReportGenerator = new ExcelReportGenerator(serviceManager, Clone, Logger, SetStatus, globalConfigurationHandler, reportConfigurationHandler);
                    // An embedded workbook is rendered by a new Excel generator with no procedure
                    // libraries, so it builds its own shared-string list.
                    excelReportGenerator.GenerateReport(officeFileEntry.FullName, officeFileInputEntryStream, officeFileOutputEntryStream, replacements, [], variables, functions, builtinVariables, builtinFunctions);
                    break;
                case @".xml":
                    processDocumentContent(officeFileEntry.FullName, officeFileInputEntryStream, officeFileOutputEntryStream, replacements, scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out bool fileIsDocumentUnchanged);
                    // The flag stays true only if every XML part came back unchanged.
                    isDocumentUnchanged = isDocumentUnchanged && fileIsDocumentUnchanged;
                    break;
                default:
                    officeFileInputEntryStream.CopyTo(officeFileOutputEntryStream);
                    break;
            }
        }
    }

    /// <summary>
    /// The entries chosen by GetScriptProcedureFileEntries are loaded without whitespace, passed
    /// through PrepareScriptProcedureDocument and appended as one XML line each. With the default
    /// hooks the result is an empty string. Disposing the archive also disposes the library stream.
    /// </summary>
    protected override string ReadScriptProcedureFile(Stream scriptProcedureFileStream)
    {
        var scriptProcedureFile = new StringBuilder();
        using var zipArchive = new ZipArchive(scriptProcedureFileStream, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry scriptProcedureDocumentEntry in GetScriptProcedureFileEntries(zipArchive))
        {
            var document = new XmlDocument
            {
                PreserveWhitespace = false
            };
            using (Stream scriptProcedureDocumentEntryStream = scriptProcedureDocumentEntry.Open())
            {
                document.Load(scriptProcedureDocumentEntryStream);
            }
            
            document = PrepareScriptProcedureDocument(document);

            scriptProcedureFile.AppendLine(document.OuterXml);
        }
        return scriptProcedureFile.ToString();
    }

    protected virtual ZipArchiveEntry[] GetScriptProcedureFileEntries(ZipArchive zipArchive)
    {
        return [];
    }

    protected virtual XmlDocument PrepareScriptProcedureDocument(XmlDocument scriptProcedureDocument)
    {
        return scriptProcedureDocument;
    }
}
