/*
 * Query input holding a system id and the paging for the result.
 */
using welvanix.core.framework.data.query;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class LiveRootSystemEntryPointQueryData
    {
        public int SystemId { get; set; }
        public QueryResultPagingData Paging { get; set; }
    }
}
