/*
 * Runs the file logger on a temporary folder and reads back the log file it wrote, checking the
 * start marker and entry layout, and that a file over its size limit is moved to a history file.
 */
using System;
using System.IO;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services.logging.local.file;
using Xunit;

namespace Backend.Tests.p009
{
    public class FileLoggerTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private string log(string fileSystemSettings, params string[] messages)
        {
            // The extra settings go inside the fileSystem object, so they must begin with a comma;
            // the folder serves as the log path, so test.log lands there.
            var serviceManager = FolderApplicationPath.Run(folder, "{\"logging\":{\"maxLogLevel\":1,\"fileSystem\":{\"fileName\":\"test\"" + fileSystemSettings + "}}}", [new FileLoggerService()]);
            foreach (var message in messages)
                serviceManager.GetFeature<ILogger>().Warning("LogTest", message);
            // Ends the services before reading the file, so the entries are in it when it is read.
            serviceManager.RunServices(RunLevel.Terminate);
            return File.ReadAllText(Path.Combine(folder, "test.log"));
        }

        [Fact]
        public void EntriesAreWrittenToTheLogFileInTheLogFolder()
        {
            var text = log("", "disk almost full");

            Assert.Contains("## Start CARO logging", text);
            Assert.Matches(@"\|Run +\|LogTest +\|Warning +\|disk almost full", text);
        }

        [Fact]
        public void FullLogFileIsMovedToHistory()
        {
            // A maximum size of 1 makes the file full after the first entry, so the second entry
            // opens a new file that starts with the continue marker, and the first moves to a
            // test_*.log history file.
            var text = log(",\"maxFileSize\":1", "first", "second");

            Assert.Contains("## Continue CARO logging", text);
            Assert.DoesNotContain("first", text);
            Assert.Contains("|first", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "test_*.log"))));
        }
    }
}
