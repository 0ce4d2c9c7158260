namespace welvanix.technologies.core.interfaces.documentContent
{
    using System.Collections.Generic;

    /// <summary>
    /// The document content is a datablock which is accessed from a single document.
    /// </summary>
    public interface IDocumentContent
    {
        /// <summary>
        /// Gets a value indicating whether the document content is already loaded.
        /// </summary>
        public bool IsContentLoaded { get; }

        /// <summary>
        /// Gets the whole document content of a single document as string.
        /// </summary>
        /// <returns>The whole document content of a single document as string.</returns>
        public string GetDocumentContent();

        /// <summary>
        /// Gets all document meta data values.
        /// </summary>
        /// <returns>All document meta data values.</returns>
        public IDictionary<string, string> GetDocumentMetaDataValues();
    }
}
