/*
 * An empty result type for query scan tasks that carries no data.
 */
namespace welvanix.technologies.core.data.scanner
{
    public sealed class QueryScanTaskResult
    {
    }
}
