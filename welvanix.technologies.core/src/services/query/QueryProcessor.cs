/*
 * Evaluates a boolean query tree bottom-up: ProcessQuery hands the root to processQuery, which
 * switches on the node's Operation. And, Or and Not nodes first recurse into their operand nodes,
 * then pass the finished child results to the abstract combiners. Leaf nodes go straight to their
 * Create method with the node itself. The class keeps no state of its own, so any state lives in
 * the concrete processor, whose Create methods are called in depth-first, left-to-right order.
 */
using welvanix.core.framework.data.query;

namespace welvanix.technologies.core.services.query
{
  /// <summary>
  /// Dispatches a query tree by operation to the Create methods that a concrete processor
  /// implements.
  /// </summary>
  public abstract class QueryProcessor
  {
    #region Abstract Members

    #region CreateConstantQueryResult()

    /// <summary>
    /// Constant leaves receive the node itself, so the concrete processor reads the constant from
    /// it directly.
    /// </summary>
    protected abstract IQueryResult CreateConstantQueryResult(
      QueryData query
    );

    #endregion

    #region CreateAndQueryResult()

    /// <summary>
    /// Receives operand results that are already evaluated, never the operand nodes, so a combiner
    /// cannot skip or re-run a child.
    /// </summary>
    protected abstract IQueryResult CreateAndQueryResult(
      IQueryResult firstOperandResult,
      IQueryResult secondOperandResult
    );

    #endregion

    #region CreateOrQueryResult()

    protected abstract IQueryResult CreateOrQueryResult(
      IQueryResult firstOperandResult,
      IQueryResult secondOperandResult
    );

    #endregion

    #region CreateNotQueryResult()

    /// <summary>
    /// Called with the result of FirstOperand only.
    /// </summary>
    protected abstract IQueryResult CreateNotQueryResult(
      IQueryResult operandResult
    );

    #endregion

    #region CreateValueQueryResult()

    /// <summary>
    /// Reached for every operation that passes the ValueOperation bit test and matches none of the
    /// explicit cases before it.
    /// </summary>
    protected abstract IQueryResult CreateValueQueryResult(
      QueryData query
    );

    #endregion

    #region CreateObjectTypeQueryResult()

    protected abstract IQueryResult CreateObjectTypeQueryResult(
      QueryData query
    );

    #endregion

    #region CreateValueInListQueryResult()

    protected abstract IQueryResult CreateValueInListQueryResult(
      QueryData query
    );

    #endregion

    #endregion

    /// <summary>
    /// Public entry point; a root node with an unrecognised operation yields null rather than an
    /// exception.
    /// </summary>
    public IQueryResult ProcessQuery(
      QueryData query
    )
    {
      return this.processQuery(query);
    }

    #region processQuery()

    private IQueryResult processQuery(
      QueryData query
    )
    {
      // Recursion depth equals the depth of the tree, one processQuery frame per nested And, Or or
      // Not node.
      switch (query.Operation)
      {
        case QueryData.ConstantOperation:
          return this.processConstantQuery(query);
        case QueryData.AndOperation:
          return this.processAndQuery(query);
        case QueryData.OrOperation:
          return this.processOrQuery(query);
        case QueryData.NotOperation:
          return this.processNotQuery(query);
        case QueryData.ValueInListOperation:
          return this.processValueInListQuery(query);
        case QueryData.ObjectTypeOperation:
          return this.processObjectTypeQuery(query);
        // Any operation sharing a bit with ValueFilters is a value comparison; the explicit cases
        // above are checked first, so their order matters.
        case var qo when (QueryData.ValueOperation & qo) != 0:
          return this.processValueQuery(query);
        default:
          // Unknown operations return null, which an enclosing And, Or or Not would hit when
          // casting its operand result.
          return null;
      }
    }

    #endregion

    #region processConstantQuery()

    private IQueryResult processConstantQuery(
      QueryData query
    )
    {
      return this.CreateConstantQueryResult(query);
    }

    #endregion

    #region processAndQuery()

    private IQueryResult processAndQuery(
      QueryData query
    )
    {
      // Both operands are always evaluated, so there is no short-circuit and errors in the second
      // operand surface even when the first decides the result.
      var firstOperand = this.processQuery(query.FirstOperand);
      var secondOperand = this.processQuery(query.SecondOperand);
      return this.CreateAndQueryResult(firstOperand, secondOperand);
    }

    #endregion

    #region processOrQuery()

    private IQueryResult processOrQuery(
      QueryData query
    )
    {
      var firstOperand = this.processQuery(query.FirstOperand);
      // As with And, the second operand is evaluated even when the first is already true.
      var secondOperand = this.processQuery(query.SecondOperand);
      return this.CreateOrQueryResult(firstOperand, secondOperand);
    }

    #endregion

    #region processNotQuery()

    private IQueryResult processNotQuery(
      QueryData query
    )
    {
      // A Not node reads only FirstOperand; any SecondOperand it carries is ignored.
      var operand = this.processQuery(query.FirstOperand);
      return this.CreateNotQueryResult(operand);
    }

    #endregion

    #region processValueQuery()

    private IQueryResult processValueQuery(
      QueryData query
    )
    {
      return this.CreateValueQueryResult(query);
    }

    #endregion

    #region processObjectTypeQuery()

    private IQueryResult processObjectTypeQuery(
      QueryData query
    )
    {
      return this.CreateObjectTypeQueryResult(query);
    }

    #endregion

    #region processValueInListQuery()

    private IQueryResult processValueInListQuery(
      QueryData query
    )
    {
      return this.CreateValueInListQueryResult(query);
    }

    #endregion
  }
}
