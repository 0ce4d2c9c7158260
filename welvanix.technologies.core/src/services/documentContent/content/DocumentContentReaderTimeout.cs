/*
 * Chooses among no timeout, a timeout alone, or a timeout that throws.
 */
namespace welvanix.technologies.core.services.documentContent.content
{
    public enum DocumentContentReaderTimeout
    {
        NoTimeout,
        TimeoutOnly,
        TimeoutWithException
    }
}
