/*
 * Pairs a system entry point id with a RelativeUri string and holds nothing else.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputRelativeSystemEntryPointData
    {
        public int SystemEntryPointId { get; set; }
        public string RelativeUri { get; set; }
    }
}
