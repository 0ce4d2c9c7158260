namespace welvanix.technologies.core.interfaces.documentContent
{
    using System.IO;
    using welvanix.core.framework.interfaces.services;

    /// <summary>
    /// A loader for documents that supports multiple documents.
    /// </summary>
    public interface IDocumentContentLoader : IFeature
    {
        /// <summary>
        /// Loads all standard supported file formats.
        /// This includes:
        ///* Word
        ///* Excel
        ///* PowerPoint.
        /// </summary>
        /// <param name="documentUri">The identifier of the document.</param>
        /// <param name="documentExtension">The extension of the document file.</param>
        /// <param name="documentStream">The reader for the file.</param>
        /// <returns>The content parser for the document.</returns>
        public IDocumentContent LoadDocumentContent(string documentUri, string documentExtension, Stream documentStream);
    }
}
