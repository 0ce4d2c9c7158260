// Stand-in for Syncfusion.XlsIO: opens an .xlsx package and keeps the cell text of each sheet,
// row by row (shared, inline and plain values).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Excel2007,
        Xlsx
    }

    public enum ExcelOpenType
    {
        Automatic
    }

    public interface IWorkbook
    {
        IList<IWorksheet> Worksheets { get; }
    }

    public interface IWorksheet
    {
        string Name { get; }

        IList<string[]> Rows { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Open(Stream stream, ExcelOpenType openType);
    }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }

        IWorkbooks Workbooks { get; }
    }

    public sealed class ExcelEngine : IDisposable, IApplication, IWorkbooks
    {
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public IApplication Excel => this;

        public ExcelVersion DefaultVersion { get; set; }

        public IWorkbooks Workbooks => this;

        /// <summary>
        /// openType is ignored and only .xlsx opens; XlsIO also reads .xls and CSV.
        /// </summary>
        public IWorkbook Open(Stream stream, ExcelOpenType openType)
        {
            using var package = new ZipArchive(stream, ZipArchiveMode.Read, true);
            XDocument load(string name)
            {
                using var part = package.GetEntry(name)?.Open();
                return part == null ? null : XDocument.Load(part);
            }
            var sharedStrings = load("xl/sharedStrings.xml")?.Root.Elements(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToArray() ?? [];
            var targets = load("xl/_rels/workbook.xml.rels")?.Root.Elements().ToDictionary(r => (string)r.Attribute("Id"), r => ((string)r.Attribute("Target")).TrimStart('/')) ?? new Dictionary<string, string>();
            var workbook = new Workbook();
            foreach (var sheet in load("xl/workbook.xml").Descendants(S + "sheet"))
            {
                var target = targets[(string)sheet.Attribute(R + "id")];
                // Numbers, dates and booleans keep their stored text, a date as its serial number;
                // XlsIO's DisplayText applies the number format.
                var rows = load(target.StartsWith("xl/") ? target : "xl/" + target)?.Descendants(S + "row")
                    .Select(row => row.Elements(S + "c").Select(c => (string)c.Attribute("t") switch
                    {
                        "s" => sharedStrings[(int)c.Element(S + "v")],
                        "inlineStr" => string.Concat(c.Descendants(S + "t").Select(t => t.Value)),
                        _ => (string)c.Element(S + "v") ?? string.Empty
                    }).ToArray()).ToList();
                workbook.Worksheets.Add(new Worksheet { Name = (string)sheet.Attribute("name"), Rows = rows ?? new List<string[]>() });
            }
            return workbook;
        }

        public void Dispose()
        {
        }

        private sealed class Workbook : IWorkbook
        {
            public IList<IWorksheet> Worksheets { get; } = new List<IWorksheet>();
        }

        private sealed class Worksheet : IWorksheet
        {
            public string Name { get; set; }

            public IList<string[]> Rows { get; set; }
        }
    }
}
