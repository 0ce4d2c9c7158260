/*
 * Signals a missing document. Its message is the URI followed by " not found", built in
 * ResourceNotFoundException.
 */
namespace welvanix.technologies.core.exceptions
{
    public sealed class DocumentNotFoundException : ResourceNotFoundException
    {
        public DocumentNotFoundException(string uri, int nativeErrorCode, string nativeErrorMessage)
            : base(uri, nativeErrorCode, nativeErrorMessage)
        {
        }
    }
}
