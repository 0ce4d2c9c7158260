/*
 * Checks the SQL text and the Mode values that the MS SQL query processors build from QueryData
 * trees. value makes a leaf that compares a field name with a string value, and join makes an AND
 * or OR node over two operands. Each processor's ProcessQuery turns the tree into a result holding
 * WHERE fragments and, for some processors, a Mode value made of bits. Constant true becomes 1 =
 * 1, and the resource processor turns an unknown field into 1 = 0.
 */
using System;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.storages.mssql.query;
using welvanix.technologies.storages.report.mssql.query;
using Xunit;

namespace Backend.Tests.p028
{
    public class MsSqlQueryProcessorTests
    {
        private static QueryData value(string name, int operation, string value) => new QueryData { Operation = operation, Name = name, Value = value };
        private static QueryData join(int operation, QueryData first, QueryData second) => new QueryData { Operation = operation, FirstOperand = first, SecondOperand = second };

        /// <summary>
        /// The processor gets a serializer, the account query kind, and a reference encoder that
        /// always returns 0x00. The result is cast to the account result type.
        /// </summary>
        private static MsSqlAccountQueryResult accounts(int kind, QueryData query) =>
            (MsSqlAccountQueryResult)new MsSqlAccountQueryProcessor(new JsonObjectSerializerService(), kind, reference => "0x00").ProcessQuery(query);

        [Fact]
        public void ResourceAndUriFieldsSelectTheUriPropertiesMode()
        {
            var result = (MsSqlResourceQueryResult)new MsSqlResourceQueryProcessor().ProcessQuery(join(QueryData.AndOperation,
                value("ResourceName", QueryData.ValueStartsWithOperation, "ab"), value("ResourceUri", QueryData.ValueEqualOperation, "c:\\o'k")));

            // Single quotes in values are doubled, so c:\o'k becomes 'c:\o''k', and StartsWith
            // becomes LIKE 'ab%'. With no hierarchy field, the parents clause is 1 = 0.
            Assert.Equal(3, result.Mode);
            Assert.Equal("(R.[_name] LIKE 'ab%') AND (RU.[_uri] = 'c:\\o''k')", result.Where);
            Assert.Equal("1 = 0", result.WhereHierarchyParents);
        }

        [Fact]
        public void HierarchyFieldsSelectTheHierarchyModeAndOnlyParentFieldsNarrowTheParents()
        {
            var result = (MsSqlResourceQueryResult)new MsSqlResourceQueryProcessor().ProcessQuery(join(QueryData.AndOperation,
                value("HierarchyParentResourceId", QueryData.ValueEqualOperation, "5"), value("HierarchyChildResourceLevelDifference", QueryData.ValueNumberLessOrEqualOperation, "1")));

            // The two high bits, 0x4000 and 0x8000, are masked off before the compare, so either
            // may be set; the remaining bits must equal 4.
            Assert.Equal(4, result.Mode & ~0xC000);
            // The parents clause keeps only the parent id condition. The level difference, R level
            // minus H level <= 1, goes only into the children clause.
            Assert.Equal("H.[_id] = 5", result.WhereHierarchyParents);
            Assert.Equal("(H.[_id] = 5) AND ((R.[_level] - H.[_level]) <= 1)", result.WhereHierarchyChildren);
        }

        [Fact]
        public void UnknownResourceFieldsMatchNothing()
        {
            // ValueInList on Owner, a field the resource processor does not know.
            var result = (MsSqlResourceQueryResult)new MsSqlResourceQueryProcessor().ProcessQuery(new QueryData { Operation = QueryData.ValueInListOperation, Name = "Owner", Values = new[] { "a" } });

            Assert.Equal(new object[] { 0, "1 = 0" }, new object[] { result.Mode, result.Where });
        }

        [Fact]
        public void AnAlwaysTrueFilterMatchesEveryRow()
        {
            var always = new QueryData { Operation = QueryData.ConstantOperation, ConstantValue = true };
            // Each constant true becomes 1 = 1, and AND wraps each side in parentheses.
            var acl = (MsSqlAccessControlListQueryResult)new MsSqlAccessControlListQueryProcessor().ProcessQuery(join(QueryData.AndOperation, always, always));

            Assert.Equal("(1 = 1) AND (1 = 1)", acl.WhereAccessControlLists);
            Assert.Equal("1 = 1", ((MsSqlUserCommentQueryResult)new MsSqlUserCommentQueryProcessor().ProcessQuery(always)).Where);
            Assert.Equal("1 = 1", ((MsSqlModifyResultQueryResult)new MsSqlModifyResultQueryProcessor().ProcessQuery(always)).Where);
            Assert.Equal("1 = 1", ((MsSqlReportQueryResult)new MsSqlReportQueryProcessor().ProcessQuery(always)).Where);
        }

        [Fact]
        public void AccountFieldKindsAddTheirModeBits()
        {
            var name = accounts(1, value("AccountName", QueryData.ValueEqualOperation, "bob"));
            var mixed = accounts(1, join(QueryData.OrOperation, value("AccountPropertyName", QueryData.ValueContainsOperation, "mail"), value("AccountReferenceType", QueryData.ValueEqualOperation, "1")));

            // The equality on the account name is prefixed by a check that the name does not start
            // with ':='.
            Assert.Equal(new object[] { 1, "(LEFT(A.[_name], 2) <> ':=') AND A.[_name] = 'bob'" }, new object[] { name.Mode, name.Where });
            // An OR of a property field and a reference field gives Mode 6, which is the bits 2
            // and 4 together. Contains becomes LIKE '%mail%', and the numeric reference type is
            // written without quotes.
            Assert.Equal(new object[] { 6, "(P.[_name] LIKE '%mail%') OR (AR.[_type] = 1)" }, new object[] { mixed.Mode, mixed.Where });
        }

        [Fact]
        public void RelationFieldsExistOnlyForMemberAndMemberOfQueries()
        {
            var level = value("AccountRelationLevel", QueryData.ValueNumberGreaterOperation, "1");

            // The relation level field is allowed for kinds 2 and 3, which set different mode bits
            // (8 and 16). Kind 1 rejects it with NotSupportedException and kind 4 with
            // NotImplementedException.
            Assert.Equal(new object[] { 8, "REL.[_level] > 1" }, new object[] { accounts(2, level).Mode, accounts(2, level).Where });
            Assert.Equal(16, accounts(3, level).Mode);
            Assert.Throws<NotSupportedException>(() => accounts(1, level));
            Assert.Throws<NotImplementedException>(() => accounts(4, level));
        }

        [Fact]
        public void SystemEntryPointFiltersAndSortOrders()
        {
            var processor = new MsSqlSystemEntryPointQueryProcessor();
            var result = (MsSqlSystemEntryPointQueryResult)processor.ProcessQuery(join(QueryData.AndOperation,
                value("SystemEntryPointName", QueryData.ValueEndsWithOperation, "dc"), new QueryData { Operation = QueryData.ValueInListOperation, Name = "SystemEntryPointSiteId", Values = new[] { "1", "2" } }));

            // EndsWith becomes LIKE '%dc', and the list of numeric site ids is written unquoted as
            // IN (1,2).
            Assert.Equal("(SEP.[_name] LIKE '%dc') AND (SEP.[_site_id] IN (1,2))", result.Where);
            // GetOrderBy maps a field name to its column, and the default order is by name.
            Assert.Equal("ORDER BY SEP.[_uri]", processor.GetOrderBy("SystemEntryPointUri"));
            Assert.Equal("ORDER BY SEP.[_name]", processor.GetDefaultOrderBy());
        }

        [Fact]
        public void ModifyActionsAreFilteredOnlyByTheirAnalyzer()
        {
            // The lambda maps the analyzer id to a number, here its length, so acl becomes 3.
            var result = (MsSqlAnalysisQueryResult)new MsSqlAnalysisQueryProcessor(MsSqlAnalysisQueryProcessor.UsageScope.ModificationStorage, id => id.Length).ProcessQuery(join(QueryData.AndOperation,
                value("ResourceUri", QueryData.ValueEqualOperation, "u"), value("AnalysisAnalyzerId", QueryData.ValueEqualOperation, "acl")));

            Assert.Equal(3, result.InputTables);
            Assert.Equal("(AR.[_uri] = 'u') AND (MA.[_analyzer_id] = 3)", result.WhereResults);
            // In the modification storage scope, the analyzer filter applies to both actions and
            // results. The URI filter stays only in the results clause, and hints get no filter at
            // all.
            Assert.Equal("MA.[_analyzer_id] = 3", result.WhereActions);
            Assert.Equal("1 = 1", result.WhereHints);
        }

        [Fact]
        public void AnAnalyzerOfAnAnalysisMatchesItsResultsThroughActionsOrHints()
        {
            // Here every analyzer id maps to 7. In the analysis storage scope, results match
            // through either the action table (AAR) or the hint table (AAH), and the OR is wrapped
            // in an extra pair of parentheses.
            var result = (MsSqlAnalysisQueryResult)new MsSqlAnalysisQueryProcessor(MsSqlAnalysisQueryProcessor.UsageScope.AnalysisStorage, id => 7).ProcessQuery(value("AnalysisAnalyzerId", QueryData.ValueEqualOperation, "acl"));

            Assert.Equal("((AAR.[_analyzer_id] = 7) OR (AAH.[_analyzer_id] = 7))", result.WhereResults);
            Assert.Equal(new[] { "AAR.[_analyzer_id] = 7", "AAH.[_analyzer_id] = 7" }, new[] { result.WhereActions, result.WhereHints });
        }
    }
}
