// Stand-in for Syncfusion.Pdf.PdfDocument: lays text lines out on A4 pages with PDFsharp (MIT),
// in DejaVu Sans (Debian's fonts-dejavu-core).
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace Syncfusion.Pdf
{
    public sealed class PdfDocument : IDisposable
    {
        private const double Margin = 40, LineHeight = 14;
        private readonly PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument();

        static PdfDocument()
        {
            GlobalFontSettings.FontResolver ??= new DejaVuFontResolver();
        }

        /// <summary>
        /// All text is taken at construction, whereas Syncfusion's PdfDocument starts empty and is
        /// drawn on through its Pages.
        /// </summary>
        public PdfDocument(IEnumerable<string> lines)
        {
            var font = new XFont("DejaVu Sans", 10);
            XGraphics graphics = null;
            double y = 0;
            foreach (var line in wrap(lines, font))
            {
                if (graphics == null || y > document.Pages[document.PageCount - 1].Height.Point - Margin)
                {
                    graphics?.Dispose();
                    var page = document.AddPage();
                    graphics = XGraphics.FromPdfPage(page);
                    y = Margin + LineHeight;
                }
                graphics.DrawString(line, font, XBrushes.Black, Margin, y);
                y += LineHeight;
            }
            graphics?.Dispose();
            if (document.PageCount == 0)
                document.AddPage();

            IEnumerable<string> wrap(IEnumerable<string> source, XFont wrapFont)
            {
                using var measure = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards);
                foreach (var text in source)
                {
                    var rest = text ?? string.Empty;
                    while (rest.Length > 0 && measure.MeasureString(rest, wrapFont).Width > 595 - 2 * Margin)
                    {
                        var cut = rest.Length - 1;
                        while (cut > 1 && measure.MeasureString(rest.Substring(0, cut), wrapFont).Width > 595 - 2 * Margin)
                            cut--;
                        var space = rest.LastIndexOf(' ', cut - 1);
                        if (space > 0)
                            cut = space + 1;
                        yield return rest.Substring(0, cut);
                        rest = rest.Substring(cut);
                    }
                    yield return rest;
                }
            }
        }

        public void Save(Stream stream) => document.Save(stream, false);

        public void Dispose() => document.Dispose();

        private sealed class DejaVuFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("DejaVuSans");

            public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        }
    }
}
