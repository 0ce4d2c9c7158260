/*
 * Exercises FileSystemService on a temporary folder holding a subfolder and a two-byte JSON file:
 * listing with and without files, a change handler that fires on append, and directory security
 * per platform.
 */
using System;
using System.IO;
using System.Threading;
using welvanix.core.framework.services.io;
using Xunit;

namespace Backend.Tests.p009
{
    public class FileSystemServiceTests : IDisposable
    {
        /// <summary>
        /// Only the path is built here; the constructor creates the folder through the service
        /// under test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fs-" + Guid.NewGuid().ToString("N"));
        private readonly FileSystemService fileSystem = new FileSystemService();

        public FileSystemServiceTests()
        {
            fileSystem.CreateDirectory(Path.Combine(folder, "sub"));
            fileSystem.WriteAllText(Path.Combine(folder, "a.json"), "{}");
        }

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void EntriesListFilesOnlyWhenAsked()
        {
            // By default only the subfolder is listed, not the file.
            Assert.Single(fileSystem.GetEntries(folder));
            // With these options the file is listed too; FileSize 2 is the length of "{}".
            var entries = fileSystem.GetEntries(folder, null, SearchOption.TopDirectoryOnly, true, true);
            Assert.Equal(2, entries.Length);
            Assert.Contains(entries, entry => !entry.IsFolder && entry.Name == "a.json" && entry.FileSize == 2);
        }

        [Fact]
        public void ChangedFileCallsRegisteredHandler()
        {
            var filePathName = Path.Combine(folder, "a.json");
            var changed = new ManualResetEventSlim();
            // The handler is called from another thread, so the test waits up to 10 s on the
            // event.
            fileSystem.RegisterFileChangedHandler(filePathName, path => changed.Set());

            fileSystem.AppendAllText(filePathName, " ");

            Assert.True(changed.Wait(10000));
        }

        [Fact]
        public void SecurityIsNullWhereThePlatformKeepsNoAcl()
        {
            // On Unix no access list is kept and null is expected; elsewhere the folder must have
            // at least one entry.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Assert.Null(fileSystem.GetDirectorySecurity(folder));
            else
                Assert.NotEmpty(fileSystem.GetDirectorySecurity(folder).Aces);
        }
    }
}
