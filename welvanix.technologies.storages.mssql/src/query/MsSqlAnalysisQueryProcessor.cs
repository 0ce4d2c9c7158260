/*
 * Translates a parsed query tree into three SQL WHERE fragments (for analysis results, actions and
 * hints), together with a bitmask of the input tables the condition needs. Field names map to one
 * or more columns, and each column maps to the fragments it feeds; a field mapped to several
 * columns ORs their comparisons within each fragment. AND and OR join results clauses directly.
 * Action and hint clauses treat "1 = 0" and "1 = 1" as placeholders that drop out of the
 * combination. The usage scope given to the constructor decides which analyzer id columns are
 * compared.
 */
namespace welvanix.technologies.storages.mssql.query;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;


public sealed class MsSqlAnalysisQueryProcessor : MsSqlTechnologyBaseQueryProcessor
{
    /// <summary>
    /// Selects the analyzer id columns: AnalysisStorage compares against both AAR and AAH,
    /// ModificationStorage against MA only.
    /// </summary>
    public enum UsageScope
    {
        AnalysisStorage,
        ModificationStorage,
    }
    private enum WhereScope
    {
        Results,
        Actions,
        Hints,
    }

    /// <summary>
    /// Bits of the input table mask; a field's bit comes from inputTables, and masks are ORed when
    /// conditions combine, e.g. a resource field AND an analyzer field gives 3.
    /// </summary>
    private const int InputTableResourceObject = 1;

    private const int InputTableResourceAnalysis = 2;

    /// <summary>
    /// Field name to the columns it is compared against; a name missing here throws in the value
    /// and list queries.
    /// </summary>
    private readonly Dictionary<string, string[]> valueColumnNames;

    /// <summary>
    /// Column to the fragments its comparison is added to; every column listed here includes
    /// Results.
    /// </summary>
    private readonly Dictionary<string, WhereScope[]> columnsWhereScopes;

    /// <summary>
    /// Field name to its literal renderer. Analyzer ids go through the translator and are emitted
    /// as unquoted integers, and URI values are cast to string, so a non-string URI value throws
    /// InvalidCastException.
    /// </summary>
    private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

    /// <summary>
    /// Field name to its input table bit; it holds the same names as valueColumnNames, which the
    /// indexer lookups in the query methods rely on.
    /// </summary>
    private readonly Dictionary<string, int> inputTables;

    public MsSqlAnalysisQueryProcessor(UsageScope usageScope, Func<string, int> analyzerIdTranslator)
    {
        this.valueColumnNames = new Dictionary<string, string[]>
        {
            { "ResourceId", new[] { "AR.[_resource_id]" } },
            { "ResourceParentId", new[] { "AR.[_parent_resource_id]" } },
            { "ResourceUri", new[] { "AR.[_uri]" } },
            { "ResourceClaimId", new[] { "AR.[_claim_id]" } },
            { "ResourceTechnologyId", new[] { "AR.[_technology_id]" } },
            { "ObjectUri", new[] { "AR.[_uri]" } },
            { "AnalysisAnalyzerId", usageScope == UsageScope.AnalysisStorage ? new[] { "AAR.[_analyzer_id]", "AAH.[_analyzer_id]" } : new[] { "MA.[_analyzer_id]" } },
        };
        this.columnsWhereScopes = new Dictionary<string, WhereScope[]>
        {
            { "AR.[_resource_id]", new[] { WhereScope.Results } },
            { "AR.[_parent_resource_id]", new[] { WhereScope.Results } },
            { "AR.[_uri]", new[] { WhereScope.Results } },
            { "AR.[_claim_id]", new[] { WhereScope.Results } },
            { "AR.[_technology_id]", new[] { WhereScope.Results } },
            { "AAR.[_analyzer_id]", new[] { WhereScope.Results, WhereScope.Actions } },
            { "AAH.[_analyzer_id]", new[] { WhereScope.Results, WhereScope.Hints } },
            { "MA.[_analyzer_id]", new[] { WhereScope.Results, WhereScope.Actions } },
        };
        this.fieldValueConverters = new Dictionary<string, Func<object, string>>
        {
            { "ResourceId", value => toSqlIdValueString(value) },
            { "ResourceParentId", value => toSqlIdValueString(value) },
            { "ResourceUri", value => "'" + ((string)value).ToSqlValueString() + "'" },
            { "ResourceClaimId", value => toSqlIdValueString(value) },
            { "ResourceTechnologyId", value => toSqlIdValueString(value) },
            { "ObjectUri", value => "'" + ((string)value).ToSqlValueString() + "'" },
            { "AnalysisAnalyzerId", value => analyzerIdTranslator((string)value).ToString() },
        };
        this.inputTables = new Dictionary<string, int>
        {
            { "ResourceId", InputTableResourceObject },
            { "ResourceParentId", InputTableResourceObject },
            { "ResourceUri", InputTableResourceObject },
            { "ResourceClaimId", InputTableResourceObject },
            { "ResourceTechnologyId", InputTableResourceObject },
            { "ObjectUri", InputTableResourceObject },
            { "AnalysisAnalyzerId", InputTableResourceAnalysis },
        };
    }

    /// <summary>
    /// Renders integral values bare with invariant culture, e.g. 42 becomes 42; any other value is
    /// converted to text, passed through ToSqlValueString and wrapped in single quotes.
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
    /// A constant needs no input table, so InputTables is 0, and all three fragments get the same
    /// "1 = 1" or "1 = 0".
    /// </summary>
    protected override IQueryResult CreateConstantQueryResult(QueryData query)
         => new MsSqlAnalysisQueryResult(0, query.ConstantValue ? "1 = 1" : "1 = 0", query.ConstantValue ? "1 = 1" : "1 = 0", query.ConstantValue ? "1 = 1" : "1 = 0");

    protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlAnalysisQueryResult firstResult = (MsSqlAnalysisQueryResult)firstOperandResult;
        MsSqlAnalysisQueryResult secondResult = (MsSqlAnalysisQueryResult)secondOperandResult;
        // Input table masks are unioned; the results clauses are always ANDed, but action and hint
        // clauses go through combineActionOrHintWhereClauses.
        return new MsSqlAnalysisQueryResult(firstResult.InputTables | secondResult.InputTables,
            "(" + firstResult.WhereResults + ") AND (" + secondResult.WhereResults + ")",
            this.combineActionOrHintWhereClauses(firstResult.WhereActions, "AND", secondResult.WhereActions),
            this.combineActionOrHintWhereClauses(firstResult.WhereHints, "AND", secondResult.WhereHints));
    }

    protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
    {
        MsSqlAnalysisQueryResult firstResult = (MsSqlAnalysisQueryResult)firstOperandResult;
        MsSqlAnalysisQueryResult secondResult = (MsSqlAnalysisQueryResult)secondOperandResult;
        return new MsSqlAnalysisQueryResult(firstResult.InputTables | secondResult.InputTables,
            "(" + firstResult.WhereResults + ") OR (" + secondResult.WhereResults + ")",
            this.combineActionOrHintWhereClauses(firstResult.WhereActions, "OR", secondResult.WhereActions),
            this.combineActionOrHintWhereClauses(firstResult.WhereHints, "OR", secondResult.WhereHints));
    }

    protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
    {
        MsSqlAnalysisQueryResult queryResult = (MsSqlAnalysisQueryResult)operandResult;
        // NOT wraps all three fragments, so a placeholder "1 = 0" becomes "NOT (1 = 0)";
        // combineActionOrHintWhereClauses compares exact strings and then treats that text as a
        // real condition.
        return new MsSqlAnalysisQueryResult(queryResult.InputTables, "NOT (" + queryResult.WhereResults + ")", "NOT (" + queryResult.WhereActions + ")", "NOT (" + queryResult.WhereHints + ")");
    }

    protected override IQueryResult CreateValueQueryResult(QueryData query)
    {
        string valueString = null;
        if (!this.valueColumnNames.TryGetValue(query.Name, out string[] columnNames))
        {
            // Unmapped field names throw rather than matching nothing.
            throw new Exception("Field " + query.Name + " not supported for names!");
        }
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
        {
            valueString = valueConverter(query.Value);
        }
        string whereResultsClause = "1 = 0";
        string whereActionsClause = "1 = 0";
        string whereHintsClause = "1 = 0";
        
        // With the shown converters valueString is always set; without a converter the three
        // clauses would stay "1 = 0".
        if (valueString != null)
        {
            // When none of a field's columns feed Results, the results clause starts as "1 = 1" so
            // the condition does not filter results; with the shown scope table every column
            // includes Results, so this branch is not taken.
            if (columnNames.All(cn => this.columnsWhereScopes[cn].All(scope => scope != WhereScope.Results)))
            {
                whereResultsClause = "1 = 1";
            }
            // Each column's comparison is appended to every fragment that column feeds. With
            // AnalysisStorage, AnalysisAnalyzerId compared as c1 on AAR and c2 on AAH gives
            // Results "((c1) OR (c2))", Actions c1 and Hints c2.
            foreach (string columnName in columnNames)
            {
                string whereClause = CalculateValueCompareOperation(query.Operation, columnName, valueString)
                    ?? throw new NotSupportedException($"Operation {query.Operation} not supported!");
                if (!this.columnsWhereScopes.TryGetValue(columnName, out WhereScope[] scopes))
                {
                    throw new Exception("Field " + columnName + " not supported for scopes!");
                }
                foreach (WhereScope scope in scopes)
                {
                    switch (scope)
                    {
                        case WhereScope.Results:
                            this.extendComparison(ref whereResultsClause, whereClause);
                            break;
                        case WhereScope.Actions:
                            this.extendComparison(ref whereActionsClause, whereClause);
                            break;
                        case WhereScope.Hints:
                            this.extendComparison(ref whereHintsClause, whereClause);
                            break;
                    }
                }
            }
            // extendComparison leaves a multi-column clause with one unclosed "((" group; the
            // closing parenthesis is appended here once all columns are added.
            if (whereResultsClause.StartsWith("((", StringComparison.Ordinal))
            {
                whereResultsClause += ")";
            }
            if (whereActionsClause.StartsWith("((", StringComparison.Ordinal))
            {
                whereActionsClause += ")";
            }
            if (whereHintsClause.StartsWith("((", StringComparison.Ordinal))
            {
                whereHintsClause += ")";
            }
        }
        // The input table bit comes from the field, e.g. 2 for AnalysisAnalyzerId.
        return new MsSqlAnalysisQueryResult(this.inputTables[query.Name], whereResultsClause, whereActionsClause ,whereHintsClause);
    }

    /// <summary>
    /// Treats the exact strings "1 = 0" and "1 = 1" as placeholders meaning the clause does not
    /// apply. Two placeholders give "1 = 1", one placeholder yields the other clause, and two real
    /// clauses are joined with the operator in parentheses. Example: "1 = 0" OR "c1" gives "c1".
    /// </summary>
    private string combineActionOrHintWhereClauses(string whereClause1, string operatorText, string whereClause2)
    {
        if ((whereClause1.Equals("1 = 0", StringComparison.Ordinal) || whereClause1.Equals("1 = 1", StringComparison.Ordinal))
            && (whereClause2.Equals("1 = 0", StringComparison.Ordinal) || whereClause2.Equals("1 = 1", StringComparison.Ordinal)))
        {
            return "1 = 1";
        }
        else if (whereClause1.Equals("1 = 0", StringComparison.Ordinal) || whereClause1.Equals("1 = 1", StringComparison.Ordinal))
        {
            return whereClause2;
        }
        else if (whereClause2.Equals("1 = 0", StringComparison.Ordinal) || whereClause2.Equals("1 = 1", StringComparison.Ordinal))
        {
            return whereClause1;
        }
        else
        {
            return "(" + whereClause1 + " " + operatorText + " " + whereClause2 + ")";
        }
    }

    /// <summary>
    /// Accumulates an OR of comparisons in an open form. The first replaces the initial "1 = 0",
    /// the second produces "((a) OR (b)", and later ones append " OR (c)"; callers add the final
    /// ")". A "1 = 0" comparison onto a "1 = 0" clause just replaces it, so an all-"1 = 0" sequence
    /// stays "1 = 0".
    /// </summary>
    private void extendComparison(ref string comparison, string singleFieldComparison)
    {
        if (comparison.Equals("1 = 0"))
        {
            comparison = singleFieldComparison;
        }
        else if (comparison.StartsWith("((", StringComparison.Ordinal))
        {
            comparison += " OR (" + singleFieldComparison + ")";
        }
        else
        {
            comparison = "((" + comparison + ") OR (" + singleFieldComparison + ")";
        }
    }

    /// <summary>
    /// Type queries are not supported for analysis queries and always throw.
    /// </summary>
    protected override IQueryResult CreateObjectTypeQueryResult(QueryData query) => throw new InvalidOperationException("No type query allowed for analysis queries");

    protected override IQueryResult CreateValueInListQueryResult(QueryData query)
    {
        string output = String.Empty;
        if (!this.valueColumnNames.TryGetValue(query.Name, out string[] columnNames))
        {
            throw new Exception("Field " + query.Name + " not supported for names!");
        }
        if (this.fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
        {
            // Values are converted and comma-joined, e.g. analyzer names translating to 5 and 9
            // give "5,9".
            output = String.Join(",", query.Values.Select(value => valueConverter(value)));
        }
        string whereResultsClause = "1 = 0";
        string whereActionsClause = "1 = 0";
        string whereHintsClause = "1 = 0";
        if (columnNames.All(cn => this.columnsWhereScopes[cn].All(scope => scope != WhereScope.Results)))
        {
            whereResultsClause = "1 = 1";
        }
        foreach (string columnName in columnNames)
        {
            // An empty list gives "1 = 0" per column instead of an empty IN. With two such
            // columns, extendComparison replaces "1 = 0" with "1 = 0" each time, so the results
            // clause stays "1 = 0" and never takes the "((" form.
            string whereClause = output.Length == 0 ? "1 = 0" : columnName + " IN (" + output + ")";
            if (!this.columnsWhereScopes.TryGetValue(columnName, out WhereScope[] scopes))
            {
                throw new Exception("Field " + columnName + " not supported for scopes!");
            }
            foreach (WhereScope scope in scopes)
            {
                switch (scope)
                {
                    case WhereScope.Results:
                        this.extendComparison(ref whereResultsClause, whereClause);
                        break;
                    case WhereScope.Actions:
                        this.extendComparison(ref whereActionsClause, whereClause);
                        break;
                    case WhereScope.Hints:
                        this.extendComparison(ref whereHintsClause, whereClause);
                        break;
                }
            }
        }
        // Closes the group left open by extendComparison, as in CreateValueQueryResult.
        if (whereResultsClause.StartsWith("((", StringComparison.Ordinal))
        {
            whereResultsClause += ")";
        }
        if (whereActionsClause.StartsWith("((", StringComparison.Ordinal))
        {
            whereActionsClause += ")";
        }
        if (whereHintsClause.StartsWith("((", StringComparison.Ordinal))
        {
            whereHintsClause += ")";
        }
        return new MsSqlAnalysisQueryResult(this.inputTables[query.Name], whereResultsClause, whereActionsClause, whereHintsClause);
    }
}


/// <summary>
/// Immutable carrier for one query node: the input table bitmask and the results, actions and hints
/// WHERE fragments.
/// </summary>
public sealed class MsSqlAnalysisQueryResult : IQueryResult
{
    public int InputTables { get; }

    public string WhereResults { get; }

    public string WhereActions { get; }

    public string WhereHints { get; }

    public MsSqlAnalysisQueryResult(int inputTables, string whereResults, string whereActions, string whereHints)
    {
        this.InputTables = inputTables;
        this.WhereResults = whereResults;
        this.WhereActions = whereActions;
        this.WhereHints = whereHints;
    }
}
