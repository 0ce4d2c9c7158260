/*
 * Translates a parsed query tree into SQL WHERE fragments for four targets (account references,
 * access control lists, entries and access rights), one node at a time through the base class's
 * Create* hooks. Each node yields an MsSqlAccessControlListQueryResult. It carries a mode bitmask
 * recording which target the fragment belongs to, plus one clause per target, where each target
 * not addressed gets "1 = 0". Mode 0 marks constants and unknown fields and combines with any
 * mode. AND requires equal non-zero modes, while OR and NOT accept only single-target operands.
 * Only the field "ResourceAclId" is mapped, to ACL.[_id] in mode 64.
 */
namespace welvanix.technologies.storages.mssql.query;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;


public sealed class MsSqlAccessControlListQueryProcessor : MsSqlTechnologyBaseQueryProcessor
{
    /// <summary>
    /// Mode values are distinct powers of two, so combined results are formed with bitwise OR and
    /// tested with bitwise AND; 4, 16 and 32 appear only as literals in the NOT check.
    /// </summary>
    private const int ModeQueryAccountTypes = 1;

    private const int ModeQueryAccountCategories = 2;

    private const int ModeQueryAccountReferences = 8;

    private const int ModeQueryAccessControlList = 64;

    private const int ModeQueryAccessControlListEntry = 128;

    private const int ModeQueryAccessRight = 256;

    /// <summary>
    /// Maps a query field name to its mode; names not listed fall back to mode 0 and match nothing.
    /// </summary>
    private readonly Dictionary<string, int> fieldQueryModes;

    /// <summary>
    /// Maps a query field name to the SQL column used in comparisons and IN lists.
    /// </summary>
    private readonly Dictionary<string, string> fieldQueryNames;

    /// <summary>
    /// Maps a query field name to a function that renders a value as an SQL literal.
    /// </summary>
    private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

    public MsSqlAccessControlListQueryProcessor()
    {
        this.fieldQueryModes = new Dictionary<string, int>
        {
            { "ResourceAclId", ModeQueryAccessControlList },
        };
        this.fieldQueryNames = new Dictionary<string, string>
        {
            { "ResourceAclId", "ACL.[_id]" }
        };
        this.fieldValueConverters = new Dictionary<string, Func<object, string>>
        {
            { "ResourceAclId", value => toSqlIdValueString(value) }
        };
    }

    /// <summary>
    /// Renders integral values bare with invariant culture, e.g. 42 becomes 42; any other value,
    /// such as a string or Guid, is converted to text, passed through ToSqlValueString and wrapped
    /// in single quotes.
    /// </summary>
    private static string toSqlIdValueString(object value)
    {
        switch (value)
        {
            case int _:
            case long _:
            case short _:
            case byte _:
            case uint _:
            case ulong _:
            case ushort _:
            case sbyte _:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            default:
                return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).ToSqlValueString() + "'";
        }
    }

    /// <summary>
    /// A constant is mode 0 and puts the same "1 = 1" or "1 = 0" in all four target clauses, so it
    /// can be combined with a result of any mode.
    /// </summary>
    protected override IQueryResult CreateConstantQueryResult(QueryData query)
         => new MsSqlAccessControlListQueryResult(0, query.ConstantValue ? "1 = 1" : "1 = 0", query.ConstantValue ? "1 = 1" : "1 = 0", query.ConstantValue ? "1 = 1" : "1 = 0", query.ConstantValue ? "1 = 1" : "1 = 0");

    protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlAccessControlListQueryResult firstAclResult = (MsSqlAccessControlListQueryResult)firstOperandResult;
        MsSqlAccessControlListQueryResult secondAclResult = (MsSqlAccessControlListQueryResult)secondOperandResult;
        // Differing modes are allowed only when one side is 0; for example 64 and 0 pass, while 64
        // and 128 throw.
        if (firstAclResult.Mode != secondAclResult.Mode && firstAclResult.Mode != 0 && secondAclResult.Mode != 0)
        {
            throw new InvalidOperationException("Can not build AND expression on expressions of different modes");
        }
        // Since the modes are equal or one is 0, the OR of the modes is that shared mode, e.g. 64
        // | 0 = 64.
        int mode = firstAclResult.Mode | secondAclResult.Mode;
        // Only the clause for the resulting mode is ANDed, or all four when the mode is 0; the
        // rest become "1 = 0". A mode-0 operand from an unknown field carries "1 = 0" in every
        // clause, so ANDing with it makes the result false.
        return new MsSqlAccessControlListQueryResult(mode,
            (mode == ModeQueryAccountReferences || mode == 0) ? "(" + firstAclResult.WhereAccountReferences + ") AND (" + secondAclResult.WhereAccountReferences + ")" : "1 = 0",
            (mode == ModeQueryAccessControlList || mode == 0) ? "(" + firstAclResult.WhereAccessControlLists + ") AND (" + secondAclResult.WhereAccessControlLists + ")" : "1 = 0",
            (mode == ModeQueryAccessControlListEntry || mode == 0) ? "(" + firstAclResult.WhereAccessControlListEntries + ") AND (" + secondAclResult.WhereAccessControlListEntries + ")" : "1 = 0",
            (mode == ModeQueryAccessRight || mode == 0) ? "(" + firstAclResult.WhereAccessRights + ") AND (" + secondAclResult.WhereAccessRights + ")" : "1 = 0");
    }

    protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlAccessControlListQueryResult firstAclResult = (MsSqlAccessControlListQueryResult)firstOperandResult;
        MsSqlAccessControlListQueryResult secondAclResult = (MsSqlAccessControlListQueryResult)secondOperandResult;
        // Each operand must be mode 0 or exactly one of the four target modes; an already combined
        // mode such as 192 (64 | 128), or the account type mode 1, throws.
        if ((firstAclResult.Mode != 0 && firstAclResult.Mode != ModeQueryAccountReferences && firstAclResult.Mode != ModeQueryAccessControlList && firstAclResult.Mode != ModeQueryAccessControlListEntry && firstAclResult.Mode != ModeQueryAccessRight) ||
            (secondAclResult.Mode != 0 && secondAclResult.Mode != ModeQueryAccountReferences && secondAclResult.Mode != ModeQueryAccessControlList && secondAclResult.Mode != ModeQueryAccessControlListEntry && secondAclResult.Mode != ModeQueryAccessRight))
        {
            throw new InvalidOperationException("Can not build OR expression on combination-expressions");
        }
        // The result mode may now hold two bits, e.g. 64 OR 128 gives 192, with each target clause
        // built separately, so this result is rejected if fed to another OR or to NOT.
        return new MsSqlAccessControlListQueryResult(firstAclResult.Mode | secondAclResult.Mode,
            this.getModeOrClause(ModeQueryAccountReferences, firstAclResult, secondAclResult),
            this.getModeOrClause(ModeQueryAccessControlList, firstAclResult, secondAclResult),
            this.getModeOrClause(ModeQueryAccessControlListEntry, firstAclResult, secondAclResult),
            this.getModeOrClause(ModeQueryAccessRight, firstAclResult, secondAclResult));
    }

    /// <summary>
    /// Builds one target's clause. If both operands address this mode, their clauses are ORed; if
    /// only one does, its clause is used alone. If neither does, the result is "1 = 0" unless both
    /// are mode 0. A mode-0 operand paired with a targeted one therefore adds nothing to the
    /// target's clause.
    /// </summary>
    private string getModeOrClause(int mode, MsSqlAccessControlListQueryResult first, MsSqlAccessControlListQueryResult second)
    {
        if (first.Mode == mode && second.Mode == mode)
        {
            return "(" + this.getModeWhereClause(first) + ") OR (" + this.getModeWhereClause(second) + ")";
        }
        else if (first.Mode == mode)
        {
            return this.getModeWhereClause(first);
        }
        else if (second.Mode == mode)
        {
            return this.getModeWhereClause(second);
        }
        else
        {
            // Both operands are mode 0 here, and every path that yields mode 0 builds its four
            // clauses alike, so the access rights clause stands in for each target.
            return first.Mode == 0 && second.Mode == 0 ? "(" + first.WhereAccessRights + ") OR (" + second.WhereAccessRights + ")" : "1 = 0";
        }
    }

    /// <summary>
    /// Returns the clause matching the result's single mode; mode 0 and combined modes reach the
    /// throwing branch, which getModeOrClause avoids by checking the mode first.
    /// </summary>
    private string getModeWhereClause(MsSqlAccessControlListQueryResult result)
    {
        return result.Mode switch
        {
            ModeQueryAccountReferences => result.WhereAccountReferences,
            ModeQueryAccessControlList => result.WhereAccessControlLists,
            ModeQueryAccessControlListEntry => result.WhereAccessControlListEntries,
            ModeQueryAccessRight => result.WhereAccessRights,
            _ => throw new InvalidOperationException(),
        };
    }

    protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
    {
        MsSqlAccessControlListQueryResult queryResult = (MsSqlAccessControlListQueryResult)operandResult;
        // Accepts mode 0 or any single mode bit from 1 to 256; combined modes throw.
        if (queryResult.Mode != 0 && queryResult.Mode != ModeQueryAccountTypes && queryResult.Mode != ModeQueryAccountCategories && queryResult.Mode != ModeQueryAccountReferences && queryResult.Mode != 16 && queryResult.Mode != 32 && queryResult.Mode != 4 && queryResult.Mode != ModeQueryAccessControlList && queryResult.Mode != ModeQueryAccessControlListEntry && queryResult.Mode != ModeQueryAccessRight)
        {
            throw new InvalidOperationException("Can not build NOT expression on combination-expressions");
        }
        // Only the clause for the operand's mode is negated, or all four when the mode is 0; the
        // other targets stay "1 = 0". Negating a mode 1, 2, 4, 16 or 32 result therefore gives "1
        // = 0" everywhere.
        return new MsSqlAccessControlListQueryResult(queryResult.Mode,
            queryResult.Mode == ModeQueryAccountReferences || queryResult.Mode == 0 ? "NOT (" + queryResult.WhereAccountReferences + ")" : "1 = 0",
            queryResult.Mode == ModeQueryAccessControlList || queryResult.Mode == 0 ? "NOT (" + queryResult.WhereAccessControlLists + ")" : "1 = 0",
            queryResult.Mode == ModeQueryAccessControlListEntry || queryResult.Mode == 0 ? "NOT (" + queryResult.WhereAccessControlListEntries + ")" : "1 = 0",
            queryResult.Mode == ModeQueryAccessRight || queryResult.Mode == 0 ? "NOT (" + queryResult.WhereAccessRights + ")" : "1 = 0");
    }

    protected override IQueryResult CreateValueQueryResult(QueryData query)
    {
        string valueString = null;
        // Unknown field names get mode 0, no column and no converter, so they end up as "1 = 0" in
        // every clause.
        if (!this.fieldQueryModes.TryGetValue(query.Name, out int mode))
        {
            mode = 0;
        }
        this.fieldQueryNames.TryGetValue(query.Name, out string fieldColumnName);
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
        {
            valueString = valueConverter(query.Value);
        }
        string whereClause = "1 = 0";
        if (mode != 0 && valueString != null)
        {
            // The base class builds the comparison from the operation, column and literal; a null
            // return, for an operation it does not handle, is turned into an exception here.
            whereClause = CalculateValueCompareOperation(query.Operation, fieldColumnName, valueString)
                ?? throw new NotSupportedException($"Operation {query.Operation} not supported!");
        }
        // The clause lands only in the target whose bit is set in the mode; for "ResourceAclId"
        // that is the access control list clause, with the other three "1 = 0".
        return new MsSqlAccessControlListQueryResult(mode, (mode & ModeQueryAccountReferences) != 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessControlList) != 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessControlListEntry) != 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessRight) != 0 ? whereClause : "1 = 0");
    }

    /// <summary>
    /// Type queries are mode 1 and match nothing; because AND rejects differing non-zero modes,
    /// combining one with an ACL field condition throws.
    /// </summary>
    protected override IQueryResult CreateObjectTypeQueryResult(QueryData query) => new MsSqlAccessControlListQueryResult(ModeQueryAccountTypes, "1 = 0", "1 = 0", "1 = 0", "1 = 0");

    protected override IQueryResult CreateValueInListQueryResult(QueryData query)
    {
        string output = String.Empty;
        if (!this.fieldQueryModes.TryGetValue(query.Name, out int mode))
        {
            mode = 0;
        }
        this.fieldQueryNames.TryGetValue(query.Name, out string fieldColumnName);
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
        {
            // Each value goes through the field's converter, e.g. values 3 and 7 give "3,7" and
            // the clause "ACL.[_id] IN (3,7)".
            output = String.Join(",", query.Values.Select(value => valueConverter(value)));
        }
        string whereClause = fieldColumnName + " IN (" + output + ")";

        // An empty value list or an unmapped field leaves output empty, which yields "1 = 0"
        // rather than "IN ()".
        return new MsSqlAccessControlListQueryResult(mode, (mode & ModeQueryAccountReferences) != 0 && output.Length > 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessControlList) != 0 && output.Length > 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessControlListEntry) != 0 && output.Length > 0 ? whereClause : "1 = 0", (mode & ModeQueryAccessRight) != 0 && output.Length > 0 ? whereClause : "1 = 0");
    }
}


/// <summary>
/// Immutable carrier for one query node: the mode bitmask and one WHERE fragment per target, each
/// "1 = 0" when the node does not address that target.
/// </summary>
public sealed class MsSqlAccessControlListQueryResult : IQueryResult
{
    public int Mode { get; }

    public string WhereAccountReferences { get; }

    public string WhereAccessControlLists { get; }

    public string WhereAccessControlListEntries { get; }

    public string WhereAccessRights { get; }

    public MsSqlAccessControlListQueryResult(int mode, string whereAccountReferences, string whereAccessControlLists, string whereAccessControlListEntries, string whereAccessRights)
    {
        this.Mode = mode;
        this.WhereAccountReferences = whereAccountReferences;
        this.WhereAccessControlLists = whereAccessControlLists;
        this.WhereAccessControlListEntries = whereAccessControlListEntries;
        this.WhereAccessRights = whereAccessRights;
    }
}
