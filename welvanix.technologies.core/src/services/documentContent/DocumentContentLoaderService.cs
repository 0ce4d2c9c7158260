/*
 * Wraps a caller-supplied stream in a lazily loading document content object. The factory ignores
 * its URI argument and returns that stream, which is read and disposed on first content or
 * metadata access.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.documentContent;

namespace welvanix.technologies.core.services.documentContent
{
    public sealed class DocumentContentLoaderService : Service, IDocumentContentLoader, IFeature
    { 
        public IDocumentContent LoadDocumentContent(string documentUri, string documentExtension, System.IO.Stream documentStream)
        {
            return new DocumentContent(documentUri, documentExtension, (uri => documentStream));
        }
    }
}
