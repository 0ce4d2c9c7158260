using System;
using System.IO;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// Memory stream of InMemoryFileSystemService.OpenWrite: hands its bytes back when it is closed.
    /// </summary>
    internal sealed class InMemoryFileStream : MemoryStream
    {
        private readonly Action<byte[]> onClose;

        public InMemoryFileStream(Action<byte[]> onClose) => this.onClose = onClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && CanRead)
                onClose(ToArray());
            base.Dispose(disposing);
        }
    }
}
