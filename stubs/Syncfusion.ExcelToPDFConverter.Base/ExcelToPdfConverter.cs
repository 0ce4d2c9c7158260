// Stand-in for Syncfusion.ExcelToPdfConverter: writes each sheet's name and rows (cells joined by
// " | ") into a PDF.
using System;
using System.Linq;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;

namespace Syncfusion.ExcelToPdfConverter
{
    public sealed class ExcelToPdfConverterSettings
    {
        public bool EmbedFonts { get; set; }
    }

    public sealed class ExcelToPdfConverter : IDisposable
    {
        private readonly IWorkbook workbook;

        public ExcelToPdfConverter(IWorkbook workbook)
        {
            this.workbook = workbook;
        }

        /// <summary>
        /// The settings are ignored, and only cell text is written, with no formatting, images or
        /// charts.
        /// </summary>
        public PdfDocument Convert(ExcelToPdfConverterSettings settings) =>
            new PdfDocument(workbook.Worksheets.SelectMany(sheet => new[] { sheet.Name, string.Empty }.Concat(sheet.Rows.Select(row => string.Join(" | ", row)))));

        public void Dispose()
        {
        }
    }
}
