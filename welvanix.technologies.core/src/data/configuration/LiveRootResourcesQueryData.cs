/*
 * Query input for one page of root resources of a technology and credential, with a filter string.
 */
using welvanix.core.framework.data.query;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class LiveRootResourcesQueryData
    {
        public int TechnologyId { get; set; }
        public int CredentialId { get; set; }
        public string Filter { get; set; }
        public QueryResultPagingData Paging { get; set; }
    }
}
