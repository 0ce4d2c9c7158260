/*
 * Turns an XML template into a report. The template is parsed without whitespace, token
 * replacements are applied to a deep copy, and the serialized XML goes to the base class's text
 * processing along with script procedures read from XML library files. When that processing
 * changes the text, the result is parsed again and each element holding a single text node is
 * scanned for {#...} markers. A {#remove} marker deletes itself, and if that leaves the text
 * empty, it also deletes the element or its highest ancestor whose text is also empty. Subclasses
 * can filter scanned elements through IncludeNode and post-process the result in
 * CleanupResultDocument before it is saved as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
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
    internal class XmlReportGenerator : ReportGenerator
    {
        public XmlReportGenerator(ServiceManager serviceManager, Func<object, object> clone, ILogger logger,
            Action<LanguageStringData> setStatus, IConfigurationHandler globalConfigurationHandler,
            IConfigurationHandler reportConfigurationHandler) : base(serviceManager, clone, logger, setStatus,
            globalConfigurationHandler, reportConfigurationHandler)
        {
        }

        /// <summary>
        /// Values written into the template are XML-escaped, so a value containing '&lt;' or
        /// '&amp;' yields entity text rather than markup.
        /// </summary>
        protected override System.Func<string, string> ValueConverter => SecurityElement.Escape;

        /// <summary>
        /// Expressions come from serialized XML text, so the five predefined entities are turned
        /// back into characters before evaluation; for example a&amp;lt;b becomes a&lt;b.
        /// </summary>
        protected override System.Func<string, string> ExpressionConverter => (value) =>
            value.Replace("&amp;", "&")
                .Replace("&apos;", "'")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"");

        protected override bool EmptyEndToken => false;

        public override void GenerateReport(string documentName, Stream templateStream, Stream reportStream,
            Dictionary<string, string> replacements, Stream[] procedureLibraryFileStreams,
            ReportVariableData[] variables, ReportFunctionData[] functions, Dictionary<string, object> builtinVariables,
            Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions)
        {
            // Dropping whitespace on load keeps whitespace-only text between elements out of the
            // text processing and the saved report.
            var document = new XmlDocument
            {
                PreserveWhitespace = false
            };
            document.Load(templateStream);
            // The flag telling whether processing changed anything is discarded; the returned
            // document is saved either way.
            var resultDocument = ProcessDocument(documentName, ProcessReplacements(document, replacements),
                LoadScriptProcedures(procedureLibraryFileStreams, ReadScriptProcedureFile), variables, functions,
                builtinVariables, builtinFunctions, out var _);
            // leaveOpen is true, so disposing the writer flushes the XML but leaves reportStream
            // open for the caller.
            using (var writer = new StreamWriter(reportStream, Encoding.UTF8, 32768, true))
            {
                resultDocument.Save(writer);
            }
        }

        protected virtual XmlDocument ProcessDocument(string documentName, XmlDocument document,
            Dictionary<string, ScriptProcedureData> scriptProcedures, ReportVariableData[] variables,
            ReportFunctionData[] functions, Dictionary<string, object> builtinVariables,
            Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> builtinFunctions, out bool isDocumentUnchanged)
        {
            // The base class works on the serialized XML string and returns a StringBuilder, which
            // is why the result has to be parsed back into a document.
            var processedText =
                ProcessDocument(documentName, document.OuterXml, scriptProcedures, variables, functions, builtinVariables, builtinFunctions,
                    out isDocumentUnchanged);
            if (isDocumentUnchanged)
            {
                // Unchanged text lets the original document be returned without reparsing, so
                // CleanupResultDocument does not run in that case.
                return document;
            }

            SetStatus?.Invoke(new LanguageStringData
            {
                Strings = new Dictionary<string, string>
                {
                    {"en-US", "Clean up the report document ..."},
                    {"en-GB", "Clean up the report document ..."},
                    {"de-DE", "Bereinige das Report-Dokument ..."}
                }
            });
            document = new XmlDocument();
            using (var reader = new StringBuilderReader(processedText))
            {
                document.PreserveWhitespace = false;
                document.Load(reader);
            }

            processNodes(document.DocumentElement, (node, startPosition, endPosition) =>
            {
                // startPosition points at the '{' of '{#' and endPosition at the '}', so the
                // marker name lies between them; in "a{#remove}b" positions 1 and 9 give
                // Substring(3, 6) = "remove".
                if (node.InnerText.Substring(startPosition + 2, endPosition - startPosition - 2).Trim()
                    .Equals("remove"))
                {
                    // The marker is cut out with its braces, turning "a{#remove}b" into "ab".
                    node.InnerText = (startPosition > 0 ? node.InnerText.Substring(0, startPosition) : string.Empty) +
                                     (endPosition < node.InnerText.Length
                                         ? node.InnerText.Substring(endPosition + 1)
                                         : string.Empty);
                    // Returning startPosition makes the scan resume where the removed marker was,
                    // so text that shifted into that spot is still examined.
                    endPosition = startPosition;
                    // Climbs while both the node and its parent have no text, so a chain of
                    // emptied wrapper elements is removed as a whole at its topmost empty
                    // ancestor.
                    while (string.IsNullOrEmpty(node.InnerText) &&
                           node.ParentNode != null &&
                           string.IsNullOrEmpty(node.ParentNode.InnerText))
                    {
                        node = node.ParentNode;
                    }

                    if (string.IsNullOrEmpty(node.InnerText))
                    {
                        node.ParentNode?.RemoveChild(node);
                    }
                }

                return endPosition;
            });
            CleanupResultDocument(document);
            return document;
        }

        protected virtual void CleanupResultDocument(XmlDocument document)
        {
        }

        /// <summary>
        /// Library files get the same treatment as the template: parsed without whitespace and
        /// re-serialized, so invalid XML throws from Load.
        /// </summary>
        protected virtual string ReadScriptProcedureFile(Stream scriptProcedureFileStream)
        {
            var document = new XmlDocument
            {
                PreserveWhitespace = false
            };
            document.Load(scriptProcedureFileStream);
            return document.OuterXml;
        }

        protected XmlDocument ProcessReplacements(XmlDocument document, Dictionary<string, string> replacements)
        {
            // A null dictionary is replaced by a new one; a passed dictionary is modified in
            // place, and the five fixed keys below overwrite caller entries with the same keys.
            replacements = replacements ?? new Dictionary<string, string>();
            replacements["xx0x20"] = " ";
            replacements["xx0x23"] = "#";
            replacements["xx0x2E"] = ".";
            replacements["xx0x7B"] = "{";
            replacements["xx0x7D"] = "}";
            // Replacements run on text and attribute values in dictionary order, so one
            // replacement can produce the key of a later one.
            var result = (XmlDocument)document.CloneNode(true);
            // Working on the clone leaves the loaded template document itself unchanged.
            processReplacements(result, replacements);
            return result;
        }

        private void processReplacements(XmlNode node, Dictionary<string, string> replacements)
        {
            // Only text and CDATA values are rewritten; an attribute's value is reached through
            // its child text nodes.
            if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA)
            {
                foreach (var replacement in replacements)
                {
                    if (node.Value.Contains(replacement.Key))
                    {
                        node.Value = node.Value.Replace(replacement.Key, replacement.Value);
                    }
                }
            }

            if (node.Attributes != null)
            {
                // Attributes and children are copied to arrays before recursion, so the loops do
                // not walk live collections while values change.
                foreach (var attribute in node.Attributes.OfType<XmlAttribute>().ToArray())
                {
                    processReplacements(attribute, replacements);
                }
            }

            foreach (var childNode in node.ChildNodes.OfType<XmlNode>().ToArray())
            {
                processReplacements(childNode, replacements);
            }
        }

        private void processNodes(XmlNode node, Func<XmlNode, int, int, int> processNode)
        {
            // Only an element whose sole child is a text node is scanned; anything else is
            // recursed into, so text beside sibling elements and attribute values are never
            // scanned, while an element rejected by IncludeNode still has its children walked.
            if (IncludeNode(node) && node.ChildNodes.Count == 1 && node.FirstChild.NodeType == XmlNodeType.Text)
            {
                int startPosition;
                var endPosition = 0;
                // If no '}' is found (IndexOf gives -1) or the one found lies before the '{#', the
                // scan of this element stops.
                while ((startPosition = node.InnerText.IndexOf("{#", endPosition, StringComparison.Ordinal)) >= 0)
                {
                    endPosition = node.InnerText.IndexOf("}", endPosition + 1, StringComparison.Ordinal);
                    if (endPosition <= startPosition)
                    {
                        break;
                    }

                    endPosition = processNode(node, startPosition, endPosition);
                }
            }
            else
            {
                foreach (var childNode in node.ChildNodes.OfType<XmlNode>().ToArray())
                {
                    processNodes(childNode, processNode);
                }
            }
        }

        /// <summary>
        /// Every element qualifies unless a subclass narrows this.
        /// </summary>
        protected virtual bool IncludeNode(XmlNode node)
        {
            return true;
        }

        /// <summary>
        /// Lets XmlDocument.Load read the processed StringBuilder as a TextReader, with index
        /// holding the next position to read.
        /// </summary>
        private sealed class StringBuilderReader : TextReader
        {
            private readonly StringBuilder stringBuilder;
            private          int           index;

            public StringBuilderReader(StringBuilder stringBuilder)
            {
                this.stringBuilder = stringBuilder;
            }

            /// <summary>
            /// Copies up to count characters from the current position and advances it; returning 0
            /// at the end signals that input is exhausted.
            /// </summary>
            public override int Read(char[] buffer, int index, int count)
            {
                if (this.index < stringBuilder.Length)
                {
                    count = Math.Min(count, stringBuilder.Length - this.index);
                    stringBuilder.CopyTo(this.index, buffer, index, count);
                    this.index += count;
                    return count;
                }

                return 0;
            }

            public override int Read()
            {
                if (index < 0 || index >= stringBuilder.Length)
                {
                    return -1;
                }

                if (index == int.MaxValue)
                {
                    index = -1;
                    return stringBuilder[int.MaxValue];
                }

                return stringBuilder[index++];
            }
        }
    }
}
