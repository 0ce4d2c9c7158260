/*
 * Base for commands that take a storage query as three separate PowerShell objects and need them
 * combined into one StorageQueryData.
 */
using System.Management.Automation;
using welvanix.core.framework.data.query;

namespace welvanix.suite.powerShell.commands.baseCommands
{
    public abstract class StorageQueryCommand : SessionCommand
    {
        [Parameter(Mandatory = true)] public PSObject Query { get; set; }

        [Parameter(Mandatory = false)] public PSObject Sorting { get; set; }

        [Parameter(Mandatory = false)] public PSObject Paging { get; set; }

        /// <summary>
        /// A new StorageQueryData is built on every read, with each part converted by a JSON round
        /// trip through ConvertToType. Repeated reads therefore repeat all three conversions.
        /// </summary>
        protected StorageQueryData StorageQuery => new StorageQueryData
        {
            Sorting = ConvertToType<SortQueryResultData>(Sorting),
            Paging = ConvertToType<QueryResultPagingData>(Paging),
            Query = ConvertToType<QueryData>(Query)
        };
    }
}
