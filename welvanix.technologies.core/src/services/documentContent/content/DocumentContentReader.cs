/*
 * The constructor does all the work: it runs the parsing for the format on a worker task, waits
 * according to the timeout option, and leaves the text split into lines in a queue that ReadLine
 * drains. Properties is filled only when includeProperties is set, and only with non-null values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using welvanix.technologies.core.services.documentContent.content.exceptions;

namespace welvanix.technologies.core.services.documentContent.content
{
    /// <summary>
    /// Reads the text of a document line by line, and its document properties. Plain text formats
    /// are read as they are, Office Open XML (docx, xlsx, pptx) through DocumentFormat.OpenXml and
    /// PDF through PdfPig; any other format raises UnknownFormatException.
    /// </summary>
    public sealed class DocumentContentReader : IDisposable
    {
        /// <summary>
        /// Matched against the extension after the constructor strips leading dots and lowercases
        /// it, so ".TXT" matches "txt".
        /// </summary>
        private static readonly string[] textExtensions = { "txt", "text", "csv", "log", "xml", "json", "htm", "html", "md", "ini", "cfg", "config", "ps1", "bat", "cmd", "sql" };
        /// <summary>
        /// Filled by read on the worker task and drained by ReadLine; it is cleared on a timeout
        /// and on Dispose.
        /// </summary>
        private readonly Queue<string> lines = new Queue<string>();

        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public DocumentContentReader(Stream stream, string extension, bool disableEmbeddedContent, bool includeProperties, bool readIntoMemory, bool includeLineBreaks, DocumentContentReaderTimeout timeoutOption, int timeoutMilliseconds)
        {
            // Normalizes the extension, e.g. ".DOCX" becomes "docx"; a null extension becomes
            // empty, matches no format and ends in UnknownFormatException.
            extension = (extension ?? string.Empty).TrimStart('.').ToLowerInvariant();
            // Parsing runs on the thread pool so that the wait below can be bounded by
            // timeoutMilliseconds.
            var reading = Task.Run(() => read(stream, extension, includeProperties));
            // A negative timeout counts as no timeout; GetResult then rethrows any parsing
            // exception as it is, not wrapped in an AggregateException.
            if (timeoutOption == DocumentContentReaderTimeout.NoTimeout || timeoutMilliseconds < 0)
            {
                reading.GetAwaiter().GetResult();
            }
            else if (!reading.Wait(timeoutMilliseconds))
            {
                // On a timeout, lines read so far are dropped and ReadLine returns null at once;
                // TimeoutWithException throws instead, while any other option returns an empty
                // reader.
                lines.Clear();
                if (timeoutOption == DocumentContentReaderTimeout.TimeoutWithException)
                    throw new DocumentContentTimeoutException($"Reading the document content took longer than {timeoutMilliseconds} ms");
            }
            else if (reading.Exception != null)
            {
                // A task that finished in time but faulted ends here; its first inner exception,
                // such as UnknownFormatException or FileIsPasswordProtectedException, is rethrown
                // unwrapped.
                throw reading.Exception.InnerException;
            }
        }

        /// <summary>The next line of text, or null at the end.</summary>
        public string ReadLine() => lines.Count > 0 ? lines.Dequeue() : null;

        /// <summary>
        /// Only empties the line queue; the caller's stream is not closed here.
        /// </summary>
        public void Dispose() => lines.Clear();

        /// <summary>
        /// Fills lines from the stream according to the format, and fills Properties when
        /// includeProperties is set; it runs on the worker task the constructor starts.
        /// </summary>
        private void read(Stream stream, string extension, bool includeProperties)
        {
            var texts = new List<string>();
            if (textExtensions.Contains(extension))
            {
                // The true argument turns on byte order mark detection. The whole text is read at
                // once and split into lines at the end, and disposing the reader also disposes the
                // caller's stream.
                using var reader = new StreamReader(stream, true);
                texts.Add(reader.ReadToEnd());
            }
            else if (extension is "docx" or "docm" or "xlsx" or "xlsm" or "pptx" or "pptm")
            {
                // The Open XML packages are opened from a copy in memory, so the source stream
                // itself need not be seekable.
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                // Picks the package by prefix: "doc" opens a Word document, "xls" a spreadsheet,
                // and anything else (the "ppt" forms) a presentation, each opened read-only.
                using var package = extension.StartsWith("doc") ? (OpenXmlPackage)WordprocessingDocument.Open(memory, false)
                    : extension.StartsWith("xls") ? SpreadsheetDocument.Open(memory, false) : PresentationDocument.Open(memory, false);
                // Word documents give their main document part, spreadsheets the shared string
                // table followed by every worksheet, and presentations every slide; missing parts
                // turn into null or an empty sequence.
                var parts = package is WordprocessingDocument word ? new OpenXmlPart[] { word.MainDocumentPart }
                    : package is SpreadsheetDocument sheet ? new OpenXmlPart[] { sheet.WorkbookPart?.SharedStringTablePart }.Concat(sheet.WorkbookPart?.WorksheetParts ?? Enumerable.Empty<OpenXmlPart>())
                    : ((PresentationDocument)package).PresentationPart?.SlideParts ?? Enumerable.Empty<OpenXmlPart>();
                // Skips null parts and parts without a root element, such as a workbook that has
                // no shared string table.
                foreach (var part in parts.Where(part => part?.RootElement != null))
                {
                    // Paragraphs, shared strings and cells each become one line.
                    texts.AddRange(part.RootElement.Descendants().Where(element => element.LocalName is "p" or "si" or "c").Select(element => element.InnerText));
                }
                if (includeProperties)
                {
                    var properties = package.PackageProperties;
                    // Maps the package's core properties to fixed names, e.g. Creator to "Author",
                    // Description to "Comments" and Modified to "LastSaved".
                    addProperties(("Title", properties.Title), ("Subject", properties.Subject), ("Author", properties.Creator), ("Keywords", properties.Keywords),
                        ("Comments", properties.Description), ("LastAuthor", properties.LastModifiedBy), ("Created", properties.Created), ("LastSaved", properties.Modified));
                }
            }
            else if (extension == "pdf")
            {
                // Only the encrypted-document error is translated; other PdfPig errors propagate
                // unchanged to the constructor.
                try
                {
                    using var document = PdfDocument.Open(stream);
                    // Each page's text becomes one entry and is split into lines at the end.
                    texts.AddRange(document.GetPages().Select(page => page.Text));
                    if (includeProperties)
                    {
                        var information = document.Information;
                        // Takes PDF information entries under the same names used for Office
                        // documents where they match, and adds Creator and Producer.
                        addProperties(("Title", information.Title), ("Subject", information.Subject), ("Author", information.Author), ("Keywords", information.Keywords),
                            ("Creator", information.Creator), ("Producer", information.Producer));
                    }
                }
                catch (PdfDocumentEncryptedException exception)
                {
                    throw new FileIsPasswordProtectedException("The PDF document is password protected", exception);
                }
            }
            else
            {
                // Any extension found in neither list, including an empty one, ends here.
                throw new UnknownFormatException($"No content reader for the extension '{extension}'");
            }

            // Splits every collected text on CRLF, LF or CR, with CRLF listed first so it counts
            // as one break; empty lines are kept and a null text gives one empty line, e.g.
            // "a\r\nb\n" gives "a", "b", "".
            foreach (var line in texts.SelectMany(text => (text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)))
            {
                lines.Enqueue(line);
            }
        }

        /// <summary>
        /// Later values of a name overwrite earlier ones, and null values are left out, so metadata
        /// that is absent adds no key.
        /// </summary>
        private void addProperties(params (string name, object value)[] properties)
        {
            foreach (var (name, value) in properties.Where(property => property.value != null))
            {
                Properties[name] = value;
            }
        }
    }
}
