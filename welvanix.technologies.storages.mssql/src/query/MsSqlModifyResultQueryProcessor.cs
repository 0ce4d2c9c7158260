/*
 * Builds one SQL WHERE string for modification results from a query tree. Field leaves look up a
 * qualified column and a value converter by field name, turn the value into SQL literal text, and
 * have the base CalculateValueCompareOperation produce the comparison. AND, OR and NOT wrap each
 * operand's Where text in parentheses and join them. No mode or input-table bookkeeping is kept,
 * so any two results can be combined.
 */
namespace welvanix.technologies.storages.mssql.query;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;


/// <summary>
/// Translates filters over modification results into a single WHERE clause over the RU and MR
/// columns.
/// </summary>
public sealed class MsSqlModifyResultQueryProcessor : MsSqlTechnologyBaseQueryProcessor
{
    /// <summary>
    /// Field name to qualified column; the RU and MR aliases mean the clause only works inside a
    /// query that defines those table aliases.
    /// </summary>
    private readonly Dictionary<string, string> fieldQueryNames;

    /// <summary>
    /// Keyed by the same field names as fieldQueryNames; each converter returns literal text ready
    /// to splice into the clause.
    /// </summary>
    private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

    public MsSqlModifyResultQueryProcessor()
    {
        this.fieldQueryNames = new Dictionary<string, string>
        {
            { "ResourceUri", "RU.[_uri]" },
            { "ResourceReferenceId", "RU.[_id]" },
            { "ResourceClaimId", "MR.[_claim_id]" },
            { "ResourceTechnologyId", "MR.[_technology_id]" },
            { "ModificationId", "MR.[_modification_id]" },
        };
        // ResourceUri values are cast to string, so a non-string value throws
        // InvalidCastException.
        this.fieldValueConverters = new Dictionary<string, Func<object, string>>
        {
            { "ResourceUri", value => "'" + ((string)value).ToSqlValueString() + "'" },
            { "ResourceReferenceId", value => toSqlIdValueString(value) },
            { "ResourceClaimId", value => toSqlIdValueString(value) },
            { "ResourceTechnologyId", value => toSqlIdValueString(value) },
            { "ModificationId", value => toSqlIdValueString(value) },
        };
    }

    /// <summary>
    /// Integer types are written bare, everything else is quoted after ToSqlValueString. For
    /// example, 42L gives 42, while a Guid gives its invariant text in single quotes.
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
    /// A constant is a literal true or false comparison, so it can be joined with any other clause
    /// as plain text.
    /// </summary>
    protected override IQueryResult CreateConstantQueryResult(QueryData query)
        => new MsSqlModifyResultQueryResult()
        {
            Where = query.ConstantValue ? "1 = 1" : "1 = 0",
        };

    protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlModifyResultQueryResult result = new MsSqlModifyResultQueryResult();
        // Both sides are parenthesised so nested groupings survive. For example, "x = 1" AND "(y)
        // OR (z)" gives "(x = 1) AND ((y) OR (z))".
        result.Where = "(" + ((MsSqlModifyResultQueryResult)firstOperandResult).Where
            + ") AND (" + ((MsSqlModifyResultQueryResult)secondOperandResult).Where + ")";
        return result;
    }
    protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlModifyResultQueryResult result = new MsSqlModifyResultQueryResult();
        // Unlike the other processors, no operand check is made, so filters on RU and MR columns
        // can be mixed freely.
        result.Where = "(" + ((MsSqlModifyResultQueryResult)firstOperandResult).Where
            + ") OR (" + ((MsSqlModifyResultQueryResult)secondOperandResult).Where + ")";
        return result;
    }

    /// <summary>
    /// The whole operand is negated, so an unknown field's "1 = 0" becomes NOT (1 = 0), which is
    /// true for every row.
    /// </summary>
    protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        => new MsSqlModifyResultQueryResult() { Where = "NOT (" + ((MsSqlModifyResultQueryResult)operandResult).Where + ")", };

    /// <summary>
    /// The column name and the converted literal are handed to CalculateValueCompareOperation,
    /// which chooses the SQL operator for query.Operation.
    /// </summary>
    protected override IQueryResult CreateValueQueryResult(QueryData query)
    {
        string valueString = null;
        // For an unknown field the column name is null and no converter is found, so valueString
        // stays null and the clause stays "1 = 0".
        this.fieldQueryNames.TryGetValue(query.Name, out string? fieldColumnName);
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string>? valueConverter))
        {
            // Any exception from the converter, such as a failed cast, propagates to the caller
            // unchanged.
            valueString = valueConverter(query.Value);
        }
        string whereClause = "1 = 0";
        if (valueString != null)
        {
            // A null result means the operation has no SQL form and is reported as
            // NotSupportedException.
            whereClause = CalculateValueCompareOperation(query.Operation, fieldColumnName, valueString)
                ?? throw new NotSupportedException($"Operation {query.Operation} not supported!");
        }
        return new MsSqlModifyResultQueryResult()
        {
            Where = whereClause,
        };
    }

    /// <summary>
    /// A type filter always throws, so query trees sent here may hold only field, constant and
    /// logical nodes.
    /// </summary>
    protected override IQueryResult CreateObjectTypeQueryResult(QueryData query) => throw new NotSupportedException();

    protected override IQueryResult CreateValueInListQueryResult(QueryData query)
    {
        string output = String.Empty;
        this.fieldQueryNames.TryGetValue(query.Name, out string? fieldColumnName);
        // The literals keep the order of query.Values, and duplicates are kept as given.
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string>? valueConverter))
        {
            // Values are converted one by one and joined with commas. For example, 5 and 7 become
            // "5,7".
            output = String.Join(",", query.Values.Select(value => valueConverter(value)));
        }
        string whereClause = fieldColumnName + " IN (" + output + ")";
        // An empty list or an unknown field gives "1 = 0", avoiding the invalid "IN ()".
        return new MsSqlModifyResultQueryResult()
        {
            Where = output.Length > 0 ? whereClause : "1 = 0",
        };
    }
}
