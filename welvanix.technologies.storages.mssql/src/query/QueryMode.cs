/*
 * Defines bit values that select what a query returns, in groups for resources, accounts and
 * analysis; within a group each value is a distinct power of two, so choices combine with bitwise
 * OR, for example Resources | ResourceProperties = 1 | 16 = 17, while Nothing is 0.
 */
namespace welvanix.technologies.storages.mssql.query
{
    public static class QueryMode
    {
        public const int Nothing = 0;

        public const int Resources = 1;
        public const int ResourceUris = 2;
        public const int ResourceHierarchies = 4;
        public const int ResourceAccountReferences = 8;
        public const int ResourceProperties = 16;
        public const int ResourceMessages = 32;
        public const int ResourceAcls = 64;
        public const int ResourceAces = 128;
        public const int ResourceAccessRights = 256;
        public const int ResourceHierarchyParents = 16384;
        public const int ResourceHierarchyChildren = 32768;

        /// <summary>
        /// Account values reuse 1 through 16 from the resource group, as analysis values do below,
        /// so a mode has meaning only within its own group.
        /// </summary>
        public const int Accounts = 1;
        public const int AccountReferences = 2;
        public const int AccountProperties = 4;
        public const int AccountMembers = 8;
        public const int AccountMemberOfs = 16;

        public const int AnalysisResults = 1;
        public const int AnalysisUris = 2;
        public const int AnalysisAnalyzerResults = 4;
        public const int AnalysisModifyActions = 8;
        public const int AnalysisAnalyzerHints = 16;
        public const int AnalysisAccountReferenceRelations = 256;
    }
}
