// Stand-in for Syncfusion.DocToPDFConverter: writes the paragraphs of a Word document into a PDF.
using System;
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.DocToPDFConverter
{
    public sealed class DocToPDFConverterSettings
    {
        public bool EmbedFonts { get; set; }
    }

    public sealed class DocToPDFConverter : IDisposable
    {
        public DocToPDFConverterSettings Settings { get; } = new DocToPDFConverterSettings();

        public PdfDocument ConvertToPDF(WordDocument wordDocument) => new PdfDocument(wordDocument.Paragraphs);

        public void Dispose()
        {
        }
    }
}
