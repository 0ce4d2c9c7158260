// Stand-in for Syncfusion.DocIO.DLS.WordDocument: opens a .docx package and keeps the text of its
// main document, one line per paragraph.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Syncfusion.DocIO
{
    public enum FormatType
    {
        Automatic,
        Docx
    }
}

namespace Syncfusion.DocIO.DLS
{
    public sealed class WordDocument : IDisposable
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public string[] Paragraphs { get; }

        /// <summary>
        /// The format argument is ignored and only a .docx package is read, whereas DocIO also
        /// opens .doc, .rtf and other formats.
        /// </summary>
        public WordDocument(Stream stream, FormatType formatType)
        {
            using var package = new ZipArchive(stream, ZipArchiveMode.Read, true);
            using var part = package.GetEntry("word/document.xml")?.Open() ?? throw new InvalidDataException("No word/document.xml in the package.");
            Paragraphs = XDocument.Load(part).Descendants(W + "p")
                .Select(p => string.Concat(p.Descendants().Where(e => e.Name == W + "t" || e.Name == W + "tab")
                    .Select(e => e.Name == W + "t" ? e.Value : " ")))
                .ToArray();
        }

        public string GetText() => string.Join(Environment.NewLine, Paragraphs);

        public void Dispose()
        {
        }
    }
}
