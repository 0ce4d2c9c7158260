/*
 * Signals a missing container. Its message is the URI followed by " not found", built in
 * ResourceNotFoundException.
 */
namespace welvanix.technologies.core.exceptions
{
    public sealed class ContainerNotFoundException : ResourceNotFoundException
    {
        public ContainerNotFoundException(string uri, int nativeErrorCode, string nativeErrorMessage)
            : base(uri, nativeErrorCode, nativeErrorMessage)
        {
        }
    }
}
