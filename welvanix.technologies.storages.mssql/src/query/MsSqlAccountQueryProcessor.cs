/*
 * Turns account query nodes into SQL Server WHERE text. Each Create* override handles one kind of
 * node: leaf nodes return a MsSqlAccountQueryResult holding one column comparison, and And/Or/Not
 * wrap their operands' Where text in parentheses. The constructor builds three dictionaries once.
 * For each field name they give the QueryMode of its table group, the SQL column expression, and a
 * converter that renders the value as SQL literal text. And/Or merge the Mode of their operands
 * with bitwise OR, so the final Mode carries the modes of every leaf in the filter.
 */
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.system;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.database;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlAccountQueryProcessor">Microsoft SQL Server Account QueryProcessor</see>.
    /// </summary>
    public sealed class MsSqlAccountQueryProcessor : MsSqlTechnologyBaseQueryProcessor
    {
        #region Private fields

        /// <summary>
        /// Maps each supported field name to the QueryMode of its table group; the leaf methods
        /// reject any field missing here with NotSupportedException.
        /// </summary>
        private readonly Dictionary<string, int> fieldQueryModes;

        /// <summary>
        /// Maps each field name to the column expression placed left of the operator. The aliases
        /// used (A, AH, P and AR, or RA, RAH, RP, RAR and REL) must be defined by the SQL that the
        /// Where text is embedded in.
        /// </summary>
        private readonly Dictionary<string, string> fieldQueryNames;

        /// <summary>
        /// Maps each field name to a function rendering the query value as SQL text: numbers use
        /// ToString, strings go through ToSqlValueString inside single quotes, and dates are quoted
        /// after GetSqlTime in yyyy-MM-dd HH:mm:ss.fff form.
        /// </summary>
        private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

        /// <summary>
        /// Mode of the most recently processed node, shared by all calls on this instance. The leaf
        /// methods write it through the out parameter of TryGetValue, and constant nodes reset it
        /// to QueryMode.Nothing.
        /// </summary>
        private int currentQueryMode;

        #endregion

        #region Public constructors

        /// <summary>
        /// accountQueryMode selects the dictionary set: 1 uses aliases A, AH, P and AR, while 2 and
        /// 3 use RA, RAH, RP and RAR and add three relation fields from REL.
        /// accountReferenceValueConverter renders an AccountReferenceData as the text compared
        /// against the reference hash column.
        /// </summary>
        public MsSqlAccountQueryProcessor(IObjectSerializer objectSerializer, int accountQueryMode, Func<AccountReferenceData, string> accountReferenceValueConverter)
        {
            switch (accountQueryMode)
            {
                // Mode 1 reads plain account columns from A, scan and resource ids from AH,
                // properties from P and references from AR.
                case 1:
                    fieldQueryModes = new Dictionary<string, int>()
                    {
                        { "AccountId", QueryMode.Accounts },
                        { "AccountType", QueryMode.Accounts },
                        { "AccountFlags", QueryMode.Accounts },
                        { "AccountIsActive", QueryMode.Accounts },
                        { "AccountWhenDeleted", QueryMode.Accounts },
                        { "AccountTechnologyId", QueryMode.Accounts },
                        { "AccountClaimId", QueryMode.Accounts },
                        { "AccountScanId", QueryMode.Accounts },
                        { "AccountResourceId", QueryMode.Accounts },
                        { "AccountResourceReferenceId", QueryMode.Accounts },
                        { "AccountName", QueryMode.Accounts },
                        { "AccountPropertyName", QueryMode.AccountProperties },
                        { "AccountPropertyValue", QueryMode.AccountProperties },
                        { "AccountReferenceObject", QueryMode.AccountReferences },
                        { "AccountReferenceValue", QueryMode.AccountReferences },
                        { "AccountReferenceType", QueryMode.AccountReferences },
                        { "AccountReferenceClaimId", QueryMode.AccountReferences },
                    };

                    // AccountName carries a guard so that every comparison also requires the name
                    // not to start with ':='; equality with 'x' yields (LEFT(A.[_name], 2) <>
                    // ':=') AND A.[_name] = 'x'.
                    fieldQueryNames = new Dictionary<string, string>()
                    {
                        { "AccountId", "A.[_id]" },
                        { "AccountType", "A.[_type]" },
                        { "AccountFlags", "A.[_flags]" },
                        { "AccountIsActive", "A.[_is_active]" },
                        { "AccountWhenDeleted", "A.[_when_deleted]" },
                        { "AccountTechnologyId", "A.[_technology_id]" },
                        { "AccountClaimId", "A.[_claim_id]" },
                        { "AccountScanId", "AH.[_scan_id]" },
                        { "AccountResourceId", "AH.[_resource_id]" },
                        { "AccountResourceReferenceId", "AH.[_resource_reference_id]" },
                        { "AccountName", "(LEFT(A.[_name], 2) <> ':=') AND A.[_name]" },
                        { "AccountPropertyName", "P.[_name]" },
                        { "AccountPropertyValue", "P.[_value]" },
                        { "AccountReferenceObject", "AR.[_hash]" },
                        { "AccountReferenceValue", "AR.[_reference]" },
                        { "AccountReferenceType", "AR.[_type]" },
                        { "AccountReferenceClaimId", "AR.[_claim_id]" },
                    };

                    // In mode 1 an AccountReferenceObject value arrives as a serialized string and
                    // is deserialized into AccountReferenceData before the supplied converter
                    // runs. AccountReferenceValue turns null into the empty quoted literal ''.
                    fieldValueConverters = new Dictionary<string, Func<object, string>>()
                    {
                        { "AccountId", (value) => value.ToString() },
                        { "AccountType", (value) => value.ToString() },
                        { "AccountFlags", (value) => value.ToString() },
                        { "AccountIsActive", (value) => value.ToString() },
                        { "AccountWhenDeleted", (value) => "'" + ((DateTime)value).GetSqlTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + "'" },
                        { "AccountTechnologyId", (value) => value.ToString() },
                        { "AccountClaimId", (value) => value.ToString() },
                        { "AccountScanId", (value) => value.ToString() },
                        { "AccountResourceId", (value) => value.ToString() },
                        { "AccountResourceReferenceId", (value) => value.ToString() },
                        { "AccountName", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountPropertyName", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountPropertyValue", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountReferenceObject", (value) => accountReferenceValueConverter(objectSerializer.Deserialize<AccountReferenceData>((string)value, false)) },
                        { "AccountReferenceValue", (value) => ("'" + (value?.ToString() ?? string.Empty).ToSqlValueString() + "'") },
                        { "AccountReferenceType", (value) => value.ToString() },
                        { "AccountReferenceClaimId", (value) => value.ToString() },
                    };
                    break;

                // Modes 2 and 3 share one set of tables; they differ only in that the three
                // relation fields map to QueryMode.AccountMembers for 2 and
                // QueryMode.AccountMemberOfs for 3.
                case 2:
                case 3:
                    fieldQueryModes = new Dictionary<string, int>()
                    {
                        { "AccountId", QueryMode.Accounts },
                        { "AccountType", QueryMode.Accounts },
                        { "AccountFlags", QueryMode.Accounts },
                        { "AccountIsActive", QueryMode.Accounts },
                        { "AccountWhenDeleted", QueryMode.Accounts },
                        { "AccountTechnologyId", QueryMode.Accounts },
                        { "AccountClaimId", QueryMode.Accounts },
                        { "AccountScanId", QueryMode.Accounts },
                        { "AccountResourceId", QueryMode.Accounts },
                        { "AccountResourceReferenceId", QueryMode.Accounts },
                        { "AccountName", QueryMode.Accounts },
                        { "AccountPropertyName", QueryMode.AccountProperties },
                        { "AccountPropertyValue", QueryMode.AccountProperties },
                        { "AccountReferenceObject", QueryMode.AccountReferences },
                        { "AccountReferenceValue", QueryMode.AccountReferences },
                        { "AccountReferenceType", QueryMode.AccountReferences },
                        { "AccountReferenceClaimId", QueryMode.AccountReferences },
                        { "AccountRelationDirect", accountQueryMode == 2 ? QueryMode.AccountMembers : QueryMode.AccountMemberOfs },
                        { "AccountRelationIndirect", accountQueryMode == 2 ? QueryMode.AccountMembers : QueryMode.AccountMemberOfs },
                        { "AccountRelationLevel", accountQueryMode == 2 ? QueryMode.AccountMembers : QueryMode.AccountMemberOfs },
                    };

                    // Same fields as mode 1 under the R-prefixed aliases, plus the relation
                    // columns of REL; AccountName keeps its ':=' guard on RA.[_name].
                    fieldQueryNames = new Dictionary<string, string>()
                    {
                        { "AccountId", "RA.[_id]" },
                        { "AccountType", "RA.[_type]" },
                        { "AccountFlags", "RA.[_flags]" },
                        { "AccountIsActive", "RA.[_is_active]" },
                        { "AccountWhenDeleted", "RA.[_when_deleted]" },
                        { "AccountTechnologyId", "RA.[_technology_id]" },
                        { "AccountClaimId", "RA.[_claim_id]" },
                        { "AccountScanId", "RAH.[_scan_id]" },
                        { "AccountResourceId", "RAH.[_resource_id]" },
                        { "AccountResourceReferenceId", "RAH.[_resource_reference_id]" },
                        { "AccountName", "(LEFT(RA.[_name], 2) <> ':=') AND RA.[_name]" },
                        { "AccountPropertyName", "RP.[_name]" },
                        { "AccountPropertyValue", "RP.[_value]" },
                        { "AccountReferenceObject", "RAR.[_hash]" },
                        { "AccountReferenceValue", "RAR.[_reference]" },
                        { "AccountReferenceType", "RAR.[_type]" },
                        { "AccountReferenceClaimId", "RAR.[_claim_id]" },
                        { "AccountRelationDirect", "REL.[_is_direct]" },
                        { "AccountRelationIndirect", "REL.[_indirect_count]" },
                        { "AccountRelationLevel", "REL.[_level]" },
                    };

                    // Unlike mode 1, AccountReferenceObject expects an AccountReferenceData
                    // instance and casts it directly, with no deserialization.
                    fieldValueConverters = new Dictionary<string, Func<object, string>>()
                    {
                        { "AccountId", (value) => value.ToString() },
                        { "AccountType", (value) => value.ToString() },
                        { "AccountFlags", (value) => value.ToString() },
                        { "AccountIsActive", (value) => value.ToString() },
                        { "AccountWhenDeleted", (value) => "'" + ((DateTime)value).GetSqlTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + "'" },
                        { "AccountTechnologyId", (value) => value.ToString() },
                        { "AccountClaimId", (value) => value.ToString() },
                        { "AccountScanId", (value) => value.ToString() },
                        { "AccountResourceId", (value) => value.ToString() },
                        { "AccountResourceReferenceId", (value) => value.ToString() },
                        { "AccountName", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountPropertyName", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountPropertyValue", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                        { "AccountReferenceObject", (value) => accountReferenceValueConverter((AccountReferenceData)value) },
                        { "AccountReferenceValue", (value) => ("'" + (value?.ToString() ?? string.Empty).ToSqlValueString() + "'") },
                        { "AccountReferenceType", (value) => value.ToString() },
                        { "AccountReferenceClaimId", (value) => value.ToString() },
                        { "AccountRelationDirect", (value) => value.ToString() },
                        { "AccountRelationIndirect", (value) => value.ToString() },
                        { "AccountRelationLevel", (value) => value.ToString() },
                    };
                    break;

                // Any mode other than 1, 2 or 3 fails construction, so every constructed instance
                // has all three dictionaries set.
                default: throw new NotImplementedException(string.Format("Account Query Mode {0} not implemented!", accountQueryMode));
            }
        }

        #endregion

        #region QueryProcessor implementation

        /// <summary>
        /// A constant true or false node becomes 1 = 1 or 1 = 0. It needs no table group, so its
        /// mode is QueryMode.Nothing.
        /// </summary>
        protected override IQueryResult CreateConstantQueryResult(QueryData query)
        {
            currentQueryMode = QueryMode.Nothing;
            return new MsSqlAccountQueryResult(currentQueryMode, query.ConstantValue ? "1 = 1" : "1 = 0");
        }

        /// <summary>
        /// Both operands must be MsSqlAccountQueryResult, because the cast throws otherwise. Each
        /// Where is parenthesized so inner AND/OR keep their grouping, e.g. a and b give (a) AND
        /// (b), and the combined Mode is the bitwise OR of both modes.
        /// </summary>
        protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            var firstOperand = (MsSqlAccountQueryResult)firstOperandResult;
            var secondOperand = (MsSqlAccountQueryResult)secondOperandResult;
            return new MsSqlAccountQueryResult(firstOperand.Mode | secondOperand.Mode, "(" + firstOperand.Where + ") AND (" + secondOperand.Where + ")");
        }

        /// <summary>
        /// Composed like AND but joined with OR; the modes merge the same way because the Where
        /// text still references the columns of both operands.
        /// </summary>
        protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            var firstOperand = (MsSqlAccountQueryResult)firstOperandResult;
            var secondOperand = (MsSqlAccountQueryResult)secondOperandResult;
            return new MsSqlAccountQueryResult(firstOperand.Mode | secondOperand.Mode, "(" + firstOperand.Where + ") OR (" + secondOperand.Where + ")");
        }

        /// <summary>
        /// Negation keeps the operand's mode and wraps its whole Where, so guarded expressions such
        /// as the AccountName prefix check are negated as a unit.
        /// </summary>
        protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        {
            var firstOperand = (MsSqlAccountQueryResult)operandResult;
            return new MsSqlAccountQueryResult(firstOperand.Mode, "NOT (" + firstOperand.Where + ")");
        }

        /// <summary>
        /// Leaf comparison: the field's converter renders the value, and
        /// CalculateValueCompareOperation joins it with the column expression under the requested
        /// operator.
        /// </summary>
        protected override IQueryResult CreateValueQueryResult(QueryData query)
        {
            // All three dictionaries must know the field; the mode lookup writes directly into
            // currentQueryMode, which then drives the check below and the returned result.
            if (!fieldQueryModes.TryGetValue(query.Name, out currentQueryMode) || !fieldQueryNames.TryGetValue(query.Name, out var fieldQueryName) || !fieldValueConverters.TryGetValue(query.Name, out var fieldValueConverter))
            {
                throw new NotSupportedException("Field " + query.Name + " is not supported for this account query!");
            }

            var fieldValueString = fieldValueConverter(query.Value);

            // The node stays the always-false 1 = 0 when the field's mode is QueryMode.Nothing or
            // the converter returned null, for instance when accountReferenceValueConverter
            // returns null.
            var where = "1 = 0";
            if (currentQueryMode != QueryMode.Nothing // unknown mode
                && fieldValueString != null) // unknown value
            {
                where = CalculateValueCompareOperation(query.Operation, fieldQueryName, fieldValueString) ?? throw new NotSupportedException(string.Format("Operation {0} not supported!", query.Operation));
            }

            return new MsSqlAccountQueryResult(currentQueryMode, where);
        }

        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            // Object-type filters have no account mapping and always throw NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Membership test: every value goes through the field's converter and the results are
        /// joined with commas; in mode 1, AccountType with values 1 and 3 gives A.[_type] IN (1,3).
        /// </summary>
        protected override IQueryResult CreateValueInListQueryResult(QueryData query)
        {
            if (!fieldQueryModes.TryGetValue(query.Name, out currentQueryMode) || !fieldQueryNames.TryGetValue(query.Name, out var fieldQueryName) || !fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
            {
                throw new NotSupportedException("Field " + query.Name + " is not supported for this account query!");
            }

            var valueListSql = string.Join(",", query.Values.Select(value => valueConverter(value)));

            var where = fieldQueryName + " IN (" + valueListSql + ")";
            // An empty value list would produce IN (), which SQL Server rejects, so the node
            // becomes 1 = 0 and matches nothing.
            return new MsSqlAccountQueryResult(currentQueryMode, valueListSql.Length > 0 ? where : "1 = 0");
        }

        #endregion
    }
}
