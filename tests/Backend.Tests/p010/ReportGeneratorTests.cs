/*
 * Renders the same small template script through the text, XML, Word, Excel and PowerPoint report
 * generators, then reads the output back and compares it with Expected. generator builds a fresh
 * ServiceManager containing the report plugin's services, runs it to Run and asks for a generator
 * of the given format. render writes the report to a temporary file and returns its bytes. Zip,
 * part and texts build and read Office packages. Other tests cover rich-text shared strings,
 * one-letter procedure parameters, XML escaping and removal, and compile-error messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.report.constants;
using welvanix.core.framework.report.data;
using welvanix.core.framework.report.interfaces;
using welvanix.core.framework.report.plugins;
using welvanix.core.framework.services;
using welvanix.core.framework.services.clone;
using welvanix.core.framework.services.configuration;
using welvanix.core.framework.services.serialization;
using Xunit;

namespace Backend.Tests.p010
{
    public class ReportGeneratorTests
    {
        // The script of every template: a loop with a condition inside, then a procedure (or, where
        // the format reads no procedure library, a report function) and a value.
        private const string Head = "Items{#loop x, items}";
        /// <summary>
        /// For items 1, 2 and 3 the condition yields "small", then "2", then "3".
        /// </summary>
        private const string Body = "{#if x > 1}{#val x}{#else}small{#endif}{#endloop}";
        /// <summary>
        /// twice(21) yields 42, whether it comes from the procedure library or from the report
        /// function of the same name.
        /// </summary>
        private const string Call = "{#call r = twice(21)}{#val r}";
        private const string Procedure = "{#proc twice(value)}{#result value * 2}{#endproc}";
        /// <summary>
        /// In order: the literal, the three loop outputs and the call result.
        /// </summary>
        private static readonly string[] Expected = { "Items", "small", "2", "3", "42" };
        private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>
        /// Keeps only the messages passed to Error; every other level is discarded.
        /// </summary>
        internal sealed class RecordingLogger : Service, ILogger
        {
            public readonly List<string> Errors = new List<string>();
            public void Error(string sourceName, string message) => Errors.Add(message);
            public void Warning(string sourceName, string message) { }
            public void Info(string sourceName, string message) { }
            public void Debug(string sourceName, string message) { }
            public void Trace(string sourceName, string message) { }
            public void WriteEntry(LogEntryData logEntry) { }
        }

        /// <summary>
        /// Each call builds its own ServiceManager. The plugin's services are added after the
        /// logger, configuration, serializer and clone services, because GetPluginServices receives
        /// that list. RunServices must succeed before the manager can hand out a generator.
        /// </summary>
        private static IReportGenerator generator(int format, RecordingLogger logger = null)
        {
            var features = new List<IFeature> { logger ?? new RecordingLogger(), new ApplicationConfigurationService(), new JsonObjectSerializerService(), new CloneService() };
            features.AddRange(new ReportTaskEnginePlugin().GetPluginServices(features));
            var serviceManager = new ServiceManager(features.ToArray());
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            return serviceManager.GetFeature<IReportGeneratorManager>().CreateReportGenerator(format, null);
        }

        /// <summary>
        /// Takes names and contents in pairs, so it needs an even number of strings.
        /// </summary>
        internal static byte[] Zip(params string[] namesAndContents)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                for (var i = 0; i < namesAndContents.Length; i += 2)
                    using (var writer = new StreamWriter(archive.CreateEntry(namesAndContents[i]).Open()))
                        writer.Write(namesAndContents[i + 1]);
            // The archive is disposed before ToArray, so the zip's central directory is already in
            // the stream.
            return stream.ToArray();
        }

        private static string part(byte[] package, string name)
        {
            using var archive = new ZipArchive(new MemoryStream(package));
            using var reader = new StreamReader(archive.GetEntry(name).Open());
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Yields one string per paragraph by joining all the text elements under it. A paragraph
        /// split into several runs therefore compares as one value.
        /// </summary>
        private static string[] texts(string xml, XName paragraph, XName text) =>
            XDocument.Parse(xml).Descendants(paragraph).Select(p => string.Concat(p.Descendants(text).Select(t => t.Value))).ToArray();

        private static byte[] render(int format, string template, string library = null, RecordingLogger logger = null) =>
            render(format, Encoding.UTF8.GetBytes(template), library == null ? null : Encoding.UTF8.GetBytes(library), logger);

        /// <summary>
        /// Every render supplies the same inputs. These are an empty replacement map, at most one
        /// library stream, and a report function twice(v) = v * 2. The data holds "items" = [1, 2,
        /// 3]. The temporary file is deleted even when generation throws.
        /// </summary>
        private static byte[] render(int format, byte[] template, byte[] library = null, RecordingLogger logger = null)
        {
            var reportGenerator = generator(format, logger);
            var file = Path.GetTempFileName();
            try
            {
                using (var report = File.Create(file))
                    reportGenerator.GenerateReport("test", new MemoryStream(template), report, new Dictionary<string, string>(),
                        library == null ? new Stream[0] : new Stream[] { new MemoryStream(library) }, new ReportVariableData[0],
                        new[] { new ReportFunctionData { Name = "twice", Parameters = new[] { "v" }, Expression = "v * 2" } },
                        new Dictionary<string, object> { { "items", new List<int> { 1, 2, 3 } } },
                        new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>());
                return File.ReadAllBytes(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TextGeneratorRunsTheScript()
        {
            // Replacing "{#if" with ";{#if" puts a semicolon before each loop pass, and another
            // comes before the call. The while loop then appends ";w0" and ";w1" and stops when i
            // reaches 2, giving "Items;small;2;3;42;w0;w1".
            var report = render(ReportDocumentFormats.Text, Head + Body.Replace("{#if", ";{#if") + ";" + Call + "{#set i = 0}{#while i < 2};w{#val i}{#set i = i + 1}{#endwhile}", Procedure);

            // A leading byte-order mark is trimmed before the comparison.
            Assert.Equal(string.Join(";", Expected) + ";w0;w1", Encoding.UTF8.GetString(report).TrimStart('\uFEFF'));
        }

        [Fact]
        public void XmlGeneratorRunsTheScript()
        {
            // Each piece of the script sits in its own i element, and the procedure library is
            // itself an XML document.
            var report = render(ReportDocumentFormats.Xml, $"<list><i>{Head}</i><i>{Body}</i><i>{Call}</i></list>", $"<procedures>{Procedure}</procedures>");

            Assert.Equal(Expected, XDocument.Parse(Encoding.UTF8.GetString(report).TrimStart('\uFEFF')).Root.Elements("i").Select(i => i.Value));
        }

        [Fact]
        public void WordGeneratorRunsTheScript()
        {
            // Wraps each text in one paragraph holding a single run.
            string document(params string[] paragraphs) =>
                $"<w:document xmlns:w=\"{W}\"><w:body>{string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>"))}</w:body></w:document>";

            // The procedure library is also a Word package, with the procedure in its main
            // document part.
            var report = render(ReportDocumentFormats.Word, Zip("word/document.xml", document(Head, Body, Call)), Zip("word/document.xml", document(Procedure)));

            Assert.Equal(Expected, texts(part(report, "word/document.xml"), XName.Get("p", W), XName.Get("t", W)));
        }

        [Fact]
        public void ExcelGeneratorRunsTheScript()
        {
            // No procedure library is passed for Excel, so the third cell calls the report
            // function directly.
            var strings = new[] { Head, Body, "{#val twice(21)}" };
            // Every cell is a shared-string reference (t="s") whose value is the index of its
            // string.
            var sheet = $"<worksheet xmlns=\"{S}\"><sheetData>{string.Concat(strings.Select((_, i) => $"<row r=\"{i + 1}\"><c r=\"A{i + 1}\" t=\"s\"><v>{i}</v></c></row>"))}</sheetData></worksheet>";
            var sharedStrings = $"<sst xmlns=\"{S}\">{string.Concat(strings.Select(s => $"<si><t>{s}</t></si>"))}</sst>";

            var report = render(ReportDocumentFormats.Excel, Zip("xl/worksheets/sheet1.xml", sheet, "xl/sharedStrings.xml", sharedStrings));

            // The assertion reads text elements inside the sheet's rows, so the generated text
            // must end up in the sheet itself.
            Assert.Equal(Expected, texts(part(report, "xl/worksheets/sheet1.xml"), XName.Get("row", S), XName.Get("t", S)));
        }

        [Fact]
        public void ExcelGeneratorReadsRichTextStringsAndKeepsTheSharedStringPart()
        {
            var sheet = $"<worksheet xmlns=\"{S}\"><sheetData>{string.Concat(Enumerable.Range(0, 3).Select(i => $"<row r=\"{i + 1}\"><c r=\"A{i + 1}\" t=\"s\"><v>{i}</v></c></row>"))}</sheetData></worksheet>";
            // The first shared string is split over two rich-text runs, so the loop tag can be
            // parsed only after the runs are joined; each doubled brace in the interpolated string
            // becomes a single brace.
            var sharedStrings = $"<sst xmlns=\"{S}\"><si><r><t>Items</t></r><r><t>{{#loop x, items}}</t></r></si><si><t>{Body}</t></si><si><t>{{#val twice(21)}}</t></si></sst>";

            var report = render(ReportDocumentFormats.Excel, Zip("xl/worksheets/sheet1.xml", sheet, "xl/sharedStrings.xml", sharedStrings));

            Assert.Equal(Expected, texts(part(report, "xl/worksheets/sheet1.xml"), XName.Get("row", S), XName.Get("t", S)));
            // The workbook's relationships still name the shared-string part, so it stays, emptied.
            Assert.Empty(XDocument.Parse(part(report, "xl/sharedStrings.xml")).Root.Elements());
        }

        [Fact]
        public void PowerPointGeneratorRunsTheScript()
        {
            // Each piece is one a:p paragraph inside the slide's p:txBody.
            var slide = $"<p:sld xmlns:a=\"{A}\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"><p:txBody>" +
                        string.Concat(new[] { Head, Body, "{#val twice(21)}" }.Select(p => $"<a:p><a:r><a:t>{p}</a:t></a:r></a:p>")) + "</p:txBody></p:sld>";

            var report = render(ReportDocumentFormats.PowerPoint, Zip("ppt/slides/slide1.xml", slide));

            Assert.Equal(Expected, texts(part(report, "ppt/slides/slide1.xml"), XName.Get("p", A), XName.Get("t", A)));
        }

        [Fact]
        public void ProcedureWithOneLetterParameterIsFound()
        {
            // The library procedure's only parameter is named v; the template is just the call, so
            // the output is exactly "42".
            var report = render(ReportDocumentFormats.Text, Call, "{#proc twice(v)}{#result v * 2}{#endproc}");

            Assert.Equal("42", Encoding.UTF8.GetString(report).TrimStart('\uFEFF'));
        }

        [Fact]
        public void XmlGeneratorRemovesMarkedElementsAndEscapesReplacements()
        {
            var reportStream = new MemoryStream();
            // The replacement value contains "&", and the result parses as XML only if the
            // generator escaped it. The element holding {#remove} is dropped, leaving a single i.
            generator(ReportDocumentFormats.Xml).GenerateReport("test", new MemoryStream(Encoding.UTF8.GetBytes("<list><i>[firm]</i><i>{#remove}</i></list>")), reportStream,
                new Dictionary<string, string> { { "[firm]", "Smith & Sons" } }, new Stream[0], new ReportVariableData[0], new ReportFunctionData[0],
                new Dictionary<string, object>(), new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>());

            Assert.Equal(new[] { "Smith & Sons" }, XDocument.Parse(Encoding.UTF8.GetString(reportStream.ToArray()).TrimStart('\uFEFF')).Root.Elements("i").Select(i => i.Value));
        }

        [Fact]
        public void ScriptErrorIsReportedWithItsPosition()
        {
            var logger = new RecordingLogger();

            // The call is missing "(" after twice, so compiling fails, render throws, and the
            // logger receives the error.
            Assert.ThrowsAny<Exception>(() => render(ReportDocumentFormats.Text, "a{#val 1}{#call r = twice 21)}b", Procedure, logger));

            // The message names the report ("test"), and exactly one error has that prefix.
            var error = Assert.Single(logger.Errors, e => e.StartsWith("Failed to compile script test"));
            // The failing tag is marked in the token listing, with the position inside the tag.
            Assert.Matches(@"\(  1\) +Call: \{#call r = twice 21\)\}\r?\n +\^\^\^ '\(' expected at position 2\.", error);
        }
    }
}
