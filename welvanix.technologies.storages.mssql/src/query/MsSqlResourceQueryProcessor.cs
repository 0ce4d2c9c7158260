using System;
using System.Linq;
using System.Collections.Generic;
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Calculates results of queries defined for resource types.
    /// </summary>
    public sealed class MsSqlResourceQueryProcessor : MsSqlTechnologyBaseQueryProcessor
    {
        /// <summary>
        /// The mapping between the user query field name and the query mode.
        /// </summary>
        private readonly Dictionary<string, Int32> fieldQueryModes;

        /// <summary>
        /// The mapping between the user query field name and the SQL field name.
        /// </summary>
        private readonly Dictionary<string, string> fieldQueryNames;

        /// <summary>
        /// The mapping between the user query field name and the SQL field value converter.
        /// </summary>
        private readonly Dictionary<string, Func<Object, string>> fieldValueConverters;

        /// <summary>
        /// The current query mode. The <i>1</i> means that the processed query refers to the record
        /// fields, mode <i>2</i> means that the processed query refers to the single linked record fields,
        /// and a mode <i>4</i> means that the processed query refers to multiple linked records fields.
        /// The modes can be combined using the <i>OR</i> operator in order to receive different record query
        /// results.
        /// </summary>
        private Int32 currentQueryMode;

        /// <summary>
        /// Creates a new query processor instance.
        /// </summary>
        public MsSqlResourceQueryProcessor()
        {
            // Creates the query mode mapping.
            fieldQueryModes = new Dictionary<string, int>
            {
                { "ResourceId", (Int32) QueryMode.Resources },
                { "ResourceParentId", (Int32) QueryMode.Resources },
                { "HierarchyParentResourceId", (Int32) (QueryMode.ResourceHierarchies | QueryMode.ResourceHierarchyParents) },
                { "ResourceAclId", (Int32) QueryMode.Resources },
                { "ResourceAclFlags", (Int32) QueryMode.Resources },
                { "ResourceSystemEntryPointId", (Int32) QueryMode.Resources },
                { "ResourceClaimId", (Int32) QueryMode.Resources },
                { "ResourceTechnologyId", (Int32) QueryMode.Resources },
                { "HierarchyChildResourceAclFlags", (Int32) (QueryMode.ResourceHierarchies | QueryMode.ResourceHierarchyChildren) },
                { "HierarchyChildResourceLevelDifference", (Int32) (QueryMode.ResourceHierarchies | QueryMode.ResourceHierarchyChildren) },
                { "ObjectUri", (Int32) QueryMode.ResourceUris },
                { "ResourceUri", (Int32) QueryMode.ResourceUris },
                { "ResourceName", (Int32) QueryMode.Resources }
            };

            // Creates the field name mapping.
            fieldQueryNames = new Dictionary<string, string>
            {
                { "ResourceId", "R.[_id]" },
                { "ResourceParentId", "R.[_parent_id]" },
                { "HierarchyParentResourceId", "H.[_id]" },
                { "ResourceAclId", "R.[_acl_id]" },
                { "ResourceAclFlags", "R.[_acl_flags]" },
                { "ResourceSystemEntryPointId", "R.[_system_entry_point_id]" },
                { "ResourceClaimId", "R.[_claim_id]" },
                { "ResourceTechnologyId", "R.[_technology_id]" },
                { "HierarchyChildResourceAclFlags", "R.[_acl_flags]" },
                { "HierarchyChildResourceLevelDifference", "(R.[_level] - H.[_level])" },
                { "ObjectUri", "RU.[_uri]" },
                { "ResourceUri", "RU.[_uri]" },
                { "ResourceName", "R.[_name]" },
            };

            // Creates the value mapping.
            fieldValueConverters = new Dictionary<string, Func<object, string>>
            {
                { "ResourceId", (value) => value.ToString() },
                { "ResourceParentId", (value) => value.ToString() },
                { "HierarchyParentResourceId", (value) => value.ToString() },
                { "ResourceAclId", (value) => value.ToString() },
                { "ResourceAclFlags", (value) => value.ToString() },
                { "ResourceSystemEntryPointId", (value) => value.ToString() },
                { "ResourceClaimId", (value) => value.ToString() },
                { "ResourceTechnologyId", (value) => value.ToString() },
                { "HierarchyChildResourceAclFlags", (value) => value.ToString() },
                { "HierarchyChildResourceLevelDifference", (value) => value.ToString() },
                { "ObjectUri", (value) => $"'{((String) value).ToSqlValueString()}'" },
                { "ResourceUri", (value) => $"'{((String) value).ToSqlValueString()}'" },
                { "ResourceName", (value) => $"'{((String) value).ToSqlValueString()}'" }
            };
        }

        /// <inheritdoc />
        protected override IQueryResult CreateConstantQueryResult(QueryData query)
        {
            // Constant results carry mode None, so an AND or OR with a constant never takes the
            // constant's parent clause; both sides still receive it in the plain and child
            // clauses.
            currentQueryMode = (Int32) QueryMode.Nothing;

            return new MsSqlResourceQueryResult(
                mode: 0,
                where: query.ConstantValue ? "1 = 1" : "1 = 0",
                whereHierarchyParents: query.ConstantValue ? "1 = 1" : "1 = 0",
                whereHierarchyChildren: query.ConstantValue ? "1 = 1" : "1 = 0");
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates an <i>AND</i> query result, combining the given query operands using the <i>AND</i>
        /// operator to create a new query result instance.
        /// </summary>
        /// <param name="firstOperandResult">
        /// The first query operand.
        /// </param>
        /// <param name="secondOperandResult">
        /// The second query operand.
        /// </param>
        /// <returns>
        /// The newly created query result.
        /// </returns>
        protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            var firstResult = (MsSqlResourceQueryResult) firstOperandResult;
            var secondResult = (MsSqlResourceQueryResult) secondOperandResult;

            // The parent clause only joins operands whose mode carries the hierarchy parent bit,
            // so a plain resource condition never narrows the parent filter. When exactly one
            // operand has the bit, its parent clause is taken alone; when neither has it, "1 = 0"
            // marks the parent filter as not applicable.
            return new MsSqlResourceQueryResult(
                mode: firstResult.Mode | secondResult.Mode,
                where: $"({firstResult.Where}) AND ({secondResult.Where})",
                whereHierarchyParents: (firstResult.Mode & (Int32) QueryMode.ResourceHierarchyParents) != 0 && (secondResult.Mode & (Int32) QueryMode.ResourceHierarchyParents) != 0
                ? $"({firstResult.WhereHierarchyParents}) AND ({secondResult.WhereHierarchyParents})"
                : ((firstResult.Mode & (Int32) QueryMode.ResourceHierarchyParents) != 0
                    ? firstResult.WhereHierarchyParents
                    : ((secondResult.Mode & (Int32) QueryMode.ResourceHierarchyParents) != 0
                        ? secondResult.WhereHierarchyParents
                        : "1 = 0")),
                whereHierarchyChildren: $"({firstResult.WhereHierarchyChildren}) AND ({secondResult.WhereHierarchyChildren})");
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates an <i>OR</i> query result, combining the given query operands using the <i>OR</i>
        /// operator to create a new query result instance.
        /// </summary>
        /// <param name="firstOperandResult">
        /// The first query operand.
        /// </param>
        /// <param name="secondOperandResult">
        /// The second query operand.
        /// </param>
        /// <returns>
        /// The newly created query result.
        /// </returns>
        protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            var firstResult = (MsSqlResourceQueryResult) firstOperandResult;
            var secondResult = (MsSqlResourceQueryResult) secondOperandResult;

            // The parent clause follows the AND rule: with only one operand carrying the parent
            // bit, the other side is dropped instead of ORed in, because that side would otherwise
            // widen the parent filter. For example, HierarchyParentResourceId = 5 OR ResourceName
            // = 'x' gives the parent clause "H.[_id] = 5".
            return new MsSqlResourceQueryResult(
                mode: firstResult.Mode | secondResult.Mode,
                where: $"({firstResult.Where}) OR ({secondResult.Where})",
                whereHierarchyParents: (firstResult.Mode & (Int32)QueryMode.ResourceHierarchyParents) != 0 && (secondResult.Mode & (Int32)QueryMode.ResourceHierarchyParents) != 0
                ? $"({firstResult.WhereHierarchyParents}) OR ({secondResult.WhereHierarchyParents})"
                : ((firstResult.Mode & (Int32)QueryMode.ResourceHierarchyParents) != 0
                    ? firstResult.WhereHierarchyParents
                    : ((secondResult.Mode & (Int32)QueryMode.ResourceHierarchyParents) != 0
                        ? secondResult.WhereHierarchyParents
                        : "1 = 0")),
                whereHierarchyChildren: $"({firstResult.WhereHierarchyChildren}) OR ({secondResult.WhereHierarchyChildren})");
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates an <i>NOT</i> query result, combining the given query operand using the <i>NOT</i>
        /// operator to create a new query result instance.
        /// </summary>
        /// <param name="operandResult">
        /// The query operand.
        /// </param>
        /// <returns>
        /// The newly created query result.
        /// </returns>
        protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        {
            var result = (MsSqlResourceQueryResult) operandResult;

            // Negation keeps the mode unchanged, and without the parent bit the parent clause
            // stays "1 = 0" rather than becoming "NOT (...)", which would turn a not-applicable
            // filter into one that matches everything.
            return new MsSqlResourceQueryResult(
                mode: result.Mode,
                where: $"NOT ({result.Where})",
                whereHierarchyParents: (result.Mode & (Int32) QueryMode.ResourceHierarchyParents) != 0
                ? $"NOT ({result.WhereHierarchyParents})"
                : "1 = 0",
                whereHierarchyChildren: $"NOT ({result.WhereHierarchyChildren})");
        }

        /// <inheritdoc />
        protected override IQueryResult CreateValueQueryResult(QueryData query)
        {
            var valueString = null as String;

            // An unknown field name yields mode None, so the clause stays "1 = 0" and the result
            // matches nothing instead of throwing; the mode stored here also stays in
            // currentQueryMode after the call.
            if (!fieldQueryModes.TryGetValue(query.Name, out currentQueryMode))
                currentQueryMode = (Int32) QueryMode.Nothing;

            // A missing name leaves valueName null, but it is only used once the mode and value
            // checks have passed, and every field with a mode also has a name here.
            fieldQueryNames.TryGetValue(query.Name, out var valueName);

            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
                valueString = valueConverter(query.Value);

            var whereClause = "1 = 0";

            // Both a known mode and a converted value are required; a field with a mode but no
            // converter would otherwise emit a comparison against a null value string.
            if (currentQueryMode != (Int32) QueryMode.Nothing &&
                valueString != null)
            {
                whereClause = CalculateValueCompareOperation(query.Operation, valueName, valueString);

                // A null clause from the comparison helper means the operation has no SQL form for
                // this field, which is treated as a hard error rather than a silent "1 = 0".
                if (whereClause == null)
                    throw new NotSupportedException($"Operation {query.Operation} not supported!");
            }

            // The same clause is used for all three variants, so a field condition filters the
            // plain, parent and child queries alike; the mode bits tell the combinators which
            // variants it really belongs to.
            return new MsSqlResourceQueryResult(
                mode: currentQueryMode,
                where: whereClause,
                whereHierarchyParents: whereClause,
                whereHierarchyChildren: whereClause);
        }

        /// <inheritdoc />
        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            currentQueryMode = (Int32) QueryMode.Resources;

            // A single type is written as an equality and several as an IN list. For example,
            // types 3 and 7 give "R.[_type] IN (3,7)". The type numbers are written without
            // quotes.
            return new MsSqlResourceQueryResult(
                mode: currentQueryMode,
                where: query.ObjectTypes.Length == 1 ? $"R.[_type] = {query.ObjectTypes[0]}" : $"R.[_type] IN ({String.Join(",", query.ObjectTypes)})",
                whereHierarchyParents: query.ObjectTypes.Length == 1 ? $"R.[_type] = {query.ObjectTypes[0]}" : $"R.[_type] IN ({String.Join(",", query.ObjectTypes)})",
                whereHierarchyChildren: query.ObjectTypes.Length == 1 ? $"R.[_type] = {query.ObjectTypes[0]}" : $"R.[_type] IN ({String.Join(",", query.ObjectTypes)})");
        }

        /// <inheritdoc />
        protected override IQueryResult CreateValueInListQueryResult(QueryData query)
        {
            // The value string starts empty, not null, so its length check below covers both an
            // unknown field and an empty value list.
            var valueString = String.Empty;

            if (!fieldQueryModes.TryGetValue(query.Name, out currentQueryMode))
                currentQueryMode = (Int32) QueryMode.Nothing;

            fieldQueryNames.TryGetValue(query.Name, out var valueName);

            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
                valueString = String.Join(",", query.Values.Select((value) => valueConverter(value)));

            // The IN list is built from the converted values, so string fields come out quoted and
            // escaped. For example, ResourceUri with the values a and b gives "RU.[_uri] IN
            // ('a','b')".
            var whereClause = $"{valueName} IN ({valueString})";

            // An empty value string, from an empty value list or a field without a converter,
            // becomes "1 = 0", because "IN ()" is not valid SQL Server syntax.
            return new MsSqlResourceQueryResult(
                mode: currentQueryMode,
                where: valueString.Length > 0 ? whereClause : "1 = 0",
                whereHierarchyParents: valueString.Length > 0 ? whereClause : "1 = 0",
                whereHierarchyChildren: valueString.Length > 0 ? whereClause : "1 = 0");
        }
    }
}
