/*
 * Loads a document's text and metadata on first request and caches both. Either getter runs the
 * single load while its cached field is still null. The load reads every line through
 * DocumentContentReader, converts the reader's properties to strings, and only then sets
 * IsContentLoaded. The stream from the factory is disposed when loading ends.
 */
using welvanix.technologies.core.interfaces.documentContent;
using welvanix.technologies.core.services.documentContent.content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace welvanix.technologies.core.services.documentContent
{
    internal sealed class DocumentContent : IDocumentContent
    {
        private readonly Func<String, Stream> documentStreamFactory;

        private readonly String documentUri;
        private readonly String documentExtension;
        /// <summary>
        /// Null until loadDocument runs; both getters treat null as the not-yet-loaded signal.
        /// </summary>
        private String documentContent;
        private Dictionary<String, String> documentContentMetaDataValues;

        public Boolean IsContentLoaded { get; private set; }

        public DocumentContent(String documentUri, String documentExtension, Func<String, Stream> documentStreamFactory)
        {
            this.documentUri = documentUri;
            this.documentExtension = documentExtension;
            this.documentStreamFactory = documentStreamFactory;
        }

        public string GetDocumentContent()
        {
            if (documentContent == null)
            {
                // This also fills the metadata dictionary, so a later GetDocumentMetaDataValues
                // call does not load again.
                loadDocument();
            }

            return documentContent;
        }

        public IDictionary<string, string> GetDocumentMetaDataValues()
        {
            if (documentContentMetaDataValues == null)
            {
                loadDocument();
            }

            return documentContentMetaDataValues;
        }

        private void loadDocument()
        {
            using (var documentStream = documentStreamFactory(documentUri))
            {
                using (DocumentContentReader contentReader = new DocumentContentReader(documentStream, documentExtension, false, true, false, false, DocumentContentReaderTimeout.NoTimeout, -1))
                {
                    String line;
                    StringBuilder sb = new StringBuilder();
                    // AppendLine adds Environment.NewLine after every line, so lines "a" and "b"
                    // give "a", newline, "b", newline; an empty document yields an empty string,
                    // not null.
                    while ((line = contentReader.ReadLine()) != null)
                    {
                        sb.AppendLine(line);
                    }

                    documentContent = sb.ToString();

                    // Each property value is reduced to its ToString form, so the dictionary holds
                    // only strings.
                    documentContentMetaDataValues = contentReader.Properties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());

                    // Set last, so it stays false if reading or conversion throws.
                    IsContentLoaded = true;
                }
            }
        }
    }
}
