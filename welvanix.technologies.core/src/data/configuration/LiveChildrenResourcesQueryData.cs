/*
 * Query input for one page of child resources under a parent resource, for a technology and
 * credential id.
 */
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class LiveChildrenResourcesQueryData
    {
        public int TechnologyId { get; set; }
        public int CredentialId { get; set; }
        public ResourceData ParentResource { get; set; }
        public QueryResultPagingData Paging { get; set; }
    }
}
