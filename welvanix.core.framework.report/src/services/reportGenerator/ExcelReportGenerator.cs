/*
 * Turns an Excel workbook template into a report by inlining shared strings before the common XML
 * processing runs. PrepareGeneration is called by the Office base before it walks the archive, and
 * it reads every shared-string item into a list. Each XML part then passes through
 * ProcessDocument, where cells that point into that list get the text itself and the shared-string
 * table is emptied. The list belongs to one instance, so a workbook embedded in another Office
 * package is rendered by its own generator with its own list. The result text hook then removes
 * the empty namespace declaration left on the inserted elements.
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
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.services.reportGenerator;

internal sealed class ExcelReportGenerator: OfficeReportGenerator
{
    private const string SharedStringFileName = @"xl/sharedStrings.xml";

    /// <summary>
    /// Filled once per archive by PrepareGeneration. A string's position in the list is the
    /// shared-string index that cells store in their v element.
    /// </summary>
    private readonly List<string> sharedStrings = [];

    public ExcelReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger, Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler): base(serviceManager, clone, logger, setStatus, globalConfigurationHandler, reportConfigurationHandler)
    {
    }

    protected override void PrepareGeneration(ZipArchive zipArchive)
    {
        // Runs the base hook first. If the archive has no shared-string part, the list stays
        // empty.
        base.PrepareGeneration(zipArchive);

        var sharedStringFileEntry = zipArchive.GetEntry(SharedStringFileName);
        if (sharedStringFileEntry is null)
        {
            return;
        }

        using Stream sharedStringFileEntryStream = sharedStringFileEntry.Open();
        var document = new XmlDocument
        {
            PreserveWhitespace = false
        };
        document.Load(sharedStringFileEntryStream);
        // Every "si" item is added; rich-text items built from runs use the joined text of their
        // runs, so the indexes stay aligned with the file.
        foreach (XmlNode node in document.DocumentElement?.ChildNodes.OfType<XmlNode>().Where(n => n.LocalName.Equals("si")) ?? [])
        {
            // A direct t child wins over runs. Without one, the t texts of the r runs are joined,
            // so runs "Net" and " total" give "Net total".
            string text = node["t"]?.InnerText ?? string.Concat(node.ChildNodes.OfType<XmlNode>().Where(n => n.LocalName.Equals("r")).Select(r => r["t"]?.InnerText));
            if (text is not null)
            {
                sharedStrings.Add(text);
            }
        }
    }

    /// <summary>
    /// The shared-string part stays in the report archive and is emptied when processed, since
    /// every reference to it is inlined while other parts still point to it.
    /// </summary>
    protected override bool SkipEntryProcessing(string zipArchiveEntryFullName)
    {
        return false;
    }

    protected override XmlDocument ProcessDocument(string documentName, XmlDocument document, Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
    {
        // Shared-string references are replaced on the loaded document before the base processing
        // sees it. The base therefore finds the string text inside each cell rather than an index.
        return base.ProcessDocument(documentName, replaceSharedStringReferences(document), scriptProcedures, variables, functions, builtinVariables, builtinFunctions, out isDocumentUnchanged);
    }

    private XmlDocument replaceSharedStringReferences(XmlDocument document)
    {
        replaceSharedStringReferences(document.DocumentElement);
        return document;
    }

    /// <summary>
    /// Walks the tree depth first. The sst root of the shared-string part loses all its children,
    /// and its count and uniqueCount are set to 0. Every row loses its r attribute, and a cell
    /// under a row with t="s" and a numeric v first child becomes an inline string.
    /// </summary>
    private void replaceSharedStringReferences(XmlNode node)
    {
        if (node.LocalName.Equals("sst"))
        {
            XmlAttribute countAttribute = node.Attributes?["count"];
            if (countAttribute is not null)
            {
                countAttribute.Value = "0";
            }
            XmlAttribute uniqueCountAttribute = node.Attributes?["uniqueCount"];
            if (uniqueCountAttribute is not null)
            {
                uniqueCountAttribute.Value = "0";
            }
            while (node.FirstChild is not null)
            {
                node.RemoveChild(node.FirstChild);
            }
        }
        if (node.LocalName.Equals("row"))
        {
            removeAttribute(node, "r");
        }
        if (node.LocalName.Equals("c") && node.OwnerDocument is not null)
        {
            if (node.ParentNode?.LocalName.Equals("row") == true)
            {
                if (node.Attributes?["t"]?.Value?.Equals("s") is true)
                {
                    // <c r="B2" t="s"><v>3</v></c> with list entry 3 "Total" becomes <c
                    // t="inlineStr"><is><t>Total</t></is></c>, and its row loses spans. An index
                    // past the end of the list throws from the List indexer.
                    if (node.FirstChild?.LocalName.Equals("v") == true && int.TryParse(node.FirstChild.InnerText, out int index))
                    {
                        node.Attributes["t"].Value = "inlineStr";

                        // The is and t elements are created without a namespace URI. When saved
                        // under the sheet's default namespace, the is element is therefore written
                        // with xmlns="", which CleanupResultDocumentText strips.
                        XmlElement textNode = node.OwnerDocument.CreateElement("t");
                        textNode.InnerText = sharedStrings[index];
                        textNode.Attributes.RemoveAll();

                        XmlNode isNode = node.OwnerDocument.CreateElement("is");
                        isNode.AppendChild(textNode);
                        isNode.Attributes?.RemoveAll();

                        node.ReplaceChild(isNode, node.FirstChild);
                        removeAttribute(node, "r");
                        removeAttribute(node.ParentNode, "spans");
                        // The converted cell is not descended into, since its only new content is
                        // the text just inserted.
                        return;
                    }
                }
            }
        }
        // Children are copied to an array first because the recursion removes or replaces nodes in
        // the live child list.
        foreach (XmlNode childNode in node.ChildNodes.OfType<XmlNode>().ToArray())
        {
            replaceSharedStringReferences(childNode);
        }
    }

    /// <summary>
    /// Does nothing when the node has no attributes or lacks the named one.
    /// </summary>
    private void removeAttribute(XmlNode node, string attributeName)
    {
        XmlAttribute attribute = node.Attributes?[attributeName];
        if (attribute is not null)
        {
            node.Attributes.Remove(attribute);
        }
    }

    protected override StringBuilder CleanupResultDocumentText(StringBuilder resultDocumentText)
    {
        string text = resultDocumentText.ToString();
        resultDocumentText.Clear();
        // Dropping xmlns="" lets the inserted is and t elements fall back into the sheet's default
        // namespace. The passed builder is cleared and a new one is returned.
        return new StringBuilder(text.Replace(@"<is xmlns=""""", @"<is"));
    }
}
