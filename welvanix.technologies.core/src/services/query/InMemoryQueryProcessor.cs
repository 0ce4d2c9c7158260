/*
 * Evaluates a query tree against one in-memory object and yields a boolean InMemoryQueryResult for
 * each node. Constants pass through, and/or/not combine the results of their children, and value
 * leaves pull a field from the object and test it. Subclasses supply the starting object, a
 * per-field extractor and a converter for query text. They may also override GetNextQueryObject to
 * walk further objects, or further elements of the same one, until a leaf matches. CompareValues
 * is the single hook that decides equality for Equal, NotEqual and value-in-list tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.services.query
{
  public abstract class InMemoryQueryProcessor<T> : QueryProcessor
  {
    #region Abstract Members

    #region GetQueryObject()

    protected abstract T GetQueryObject();

    #endregion

    #region GetFieldExtractor()

    protected abstract Func<T, object> GetFieldExtractor(String fieldName);

    #endregion

    #region GetValueConverter()

    protected abstract Func<String, object> GetValueConverter(String fieldName);

    #endregion

    #endregion

    #region Override Members

    #region CreateConstantQueryResult()

    protected override IQueryResult CreateConstantQueryResult(QueryData query)
    {
      return new InMemoryQueryResult()
      {
        Result = query.ConstantValue
      };
    }

    #endregion

    #region CreateAndQueryResult()

    protected override IQueryResult CreateAndQueryResult(
      IQueryResult firstOperandResult,
      IQueryResult secondOperandResult
    )
    {
      // Both operands arrive already evaluated, so && only combines the two booleans; any
      // IQueryResult other than InMemoryQueryResult fails the cast.
      return
        new InMemoryQueryResult()
        {
          Result = ((InMemoryQueryResult)firstOperandResult).Result && ((InMemoryQueryResult)secondOperandResult).Result
        };
    }

    #endregion

    #region CreateOrQueryResult()

    protected override IQueryResult CreateOrQueryResult(
      IQueryResult firstOperandResult,
      IQueryResult secondOperandResult
    )
    {
      return
        new InMemoryQueryResult()
        {
          Result = ((InMemoryQueryResult)firstOperandResult).Result || ((InMemoryQueryResult)secondOperandResult).Result
        };
    }

    #endregion

    #region CreateNotQueryResult()

    protected override IQueryResult CreateNotQueryResult(
      IQueryResult operandResult
    )
    {
      return
        new InMemoryQueryResult()
        {
          Result = !((InMemoryQueryResult)operandResult).Result
        };
    }

    #endregion

    #region CreateValueQueryResult()

    protected override IQueryResult CreateValueQueryResult(
      QueryData query
    )
    {
      // Both lookups happen before any object is fetched, so a subclass that throws
      // NotSupportedException for an unknown field does so here.
      var extractor = GetFieldExtractor(query.Name);
      var convertor = GetValueConverter(query.Name);
      InMemoryQueryResult result = null;
      if (extractor != null && convertor != null)
      {
        var queryObject = GetQueryObject();
        // Runs until a match is found or the next object is null or default; with the base
        // GetNextQueryObject it runs at most once.
        while (queryObject != null && (result is null || !result.Result))
        {
          var value = extractor(queryObject);
          // A list matches if any item matches; an empty list leaves result as it was, so with no
          // earlier object it ends as false.
          if (value is IList)
          {
            foreach (var listItem in (IList)value)
            {
              result = (InMemoryQueryResult)compareValue(query, listItem, convertor);
              if (result.Result)
              {
                break;
              }
            }
          }
          else
          {
            result = (InMemoryQueryResult)compareValue(query, value, convertor);
          }

          if (result is null || !result.Result)
          {
            queryObject = GetNextQueryObject(query.Name, query, queryObject);
          }

          // Checking default(T) as well as null lets a value-type T stop when GetNextQueryObject
          // returns default.
          if (Equals(queryObject, default(T)))
          {
            break;
          }
        }
      }
      // A null result means no comparison ran (no object, a missing extractor or converter, or
      // only empty lists) and maps to false.
      return new InMemoryQueryResult() { Result = result?.Result ?? false };
    }

    /// <summary>
    /// Returning default ends the search after the first object; overrides return another object to
    /// keep looking.
    /// </summary>
    protected virtual T GetNextQueryObject(string fieldName, QueryData query, T queryObject)
    {
      return default;
    }

    #endregion

    #region CreateValueInListQueryResult()

    protected override IQueryResult CreateValueInListQueryResult(
      QueryData query
    )
    {
      var extractor = this.GetFieldExtractor(query.Name);
      var valueConverter = this.GetValueConverter(query.Name);
      InMemoryQueryResult result = null;
      if (extractor != null && valueConverter != null)
      {
        var resource = this.GetQueryObject();
        while (resource != null && (result is null || !result.Result))
        {
          var value = extractor(resource);
          // In this branch the raw query value is the first CompareValues argument and the
          // converted list item the second; in the scalar branch the extracted value comes first
          // and the converted query value second.
          if (value is IList l)
          {
            result =
              new InMemoryQueryResult()
              {
                Result =
                l.Cast<object>().Any(v => 
                  query.Values.Any(singleValue =>
                    CompareValues(query.Name, singleValue, valueConverter(v.ToString())) == 0))
              };
          }
          else
          {
            // One matching entry in query.Values is enough; an empty Values list gives false.
            result =
              new InMemoryQueryResult()
              {
                Result =
                query.Values.Any(v => CompareValues(query.Name, value, valueConverter(v)) == 0)
              };
          }

          if (!result.Result)
          {
            resource = GetNextQueryObject(query.Name, query, resource);
          }

          if (Equals(resource, default(T)))
          {
            break;
          }
        }
      }
      return new InMemoryQueryResult() { Result = result?.Result ?? false };
    }

    /// <summary>
    /// Returns only 0 or 1, so it serves equality tests only; the ordering operations in
    /// compareValue use IComparable instead.
    /// </summary>
    protected virtual int CompareValues(string fieldName, object value1, object value2)
    {
      return Equals(value1, value2) ? 0 : 1;
    }
    #endregion

    #region CreateObjectTypeQueryResult()

    protected override IQueryResult CreateObjectTypeQueryResult(
      QueryData query
    )
    {
      throw new NotImplementedException();
    }

    #endregion

    #endregion

    protected InMemoryQueryProcessor() {}

    #region compareValue()

    /// <summary>
    /// Tests one extracted value against query.Value according to the operation; an unknown
    /// operation gives false rather than throwing.
    /// </summary>
    private IQueryResult compareValue<TValue>(QueryData query, TValue value, Func<String, TValue> valueConverter)
    {
      switch (query.Operation)
      {
        case QueryData.ValueEqualOperation:
          return new InMemoryQueryResult() { Result = CompareValues(query.Name, value, valueConverter(query.Value)) == 0 };

        case QueryData.ValueNotEqualOperation:
          return new InMemoryQueryResult() { Result = CompareValues(query.Name, value, valueConverter(query.Value)) != 0 };

        case QueryData.ValueEndsWithOperation:
          // Text operations skip the converter and compare the value's ToString with the raw query
          // text, ignoring case, e.g. field Admin contains ADM.
          return new InMemoryQueryResult() { Result = value != null && value.ToString().EndsWith(query.Value, StringComparison.OrdinalIgnoreCase) };

        case QueryData.ValueStartsWithOperation:
          return new InMemoryQueryResult() { Result = value != null && value.ToString().StartsWith(query.Value, StringComparison.OrdinalIgnoreCase) };

        case QueryData.ValueContainsOperation:
          return new InMemoryQueryResult() { Result = value != null && value.ToString().Contains(query.Value, StringComparison.OrdinalIgnoreCase) };

        // With string extractors and identity converters this is string ordering, so field "10"
        // against query "9" counts as less because "10" sorts first; a value that is not
        // IComparable throws NotImplementedException.
        case QueryData.ValueNumberLessOperation:
          if (value is IComparable valueComparable)
          {
              // The field value is compared to the query value, so LessThan is true when field
              // value < query value, e.g. query "5" vs field "7" is false.
              return new InMemoryQueryResult() { Result = valueComparable.CompareTo(valueConverter(query.Value)) < 0 };
          }

          throw new NotImplementedException();

        case QueryData.ValueNumberLessOrEqualOperation:
          if (value is IComparable valueComparable2)
          {
            return new InMemoryQueryResult() { Result = valueComparable2.CompareTo(valueConverter(query.Value)) <= 0 };
          }

          throw new NotImplementedException();

        case QueryData.ValueNumberGreaterOperation:
          if (value is IComparable valueComparable3)
          {
            return new InMemoryQueryResult() { Result = valueComparable3.CompareTo(valueConverter(query.Value)) > 0 };
          }

          throw new NotImplementedException();

        case QueryData.ValueNumberGreaterOrEqualOperation:
          if (value is IComparable valueComparable4)
          {
            return new InMemoryQueryResult() { Result = valueComparable4.CompareTo(valueConverter(query.Value)) >= 0 };
          }

          throw new NotImplementedException();

        case QueryData.ValueNumberAnyBitPresentOperation:
          // Both sides go through Convert.ToInt64, which parses numeric strings; query "6" and
          // field "4" give 6 & 4 = 4, nonzero, so true.
          return new InMemoryQueryResult() { Result = ((Convert.ToInt64(valueConverter(query.Value))) & (Convert.ToInt64(value))) != 0 };

        case QueryData.ValueNumberAllBitsPresentOperation:
          // True only when every bit of the query value is set in the field: field "12" with query
          // "4" gives 12 & 4 = 4, so true; field "4" with query "6" gives 4, not 6, so false.
          return new InMemoryQueryResult() { Result = ((Convert.ToInt64(valueConverter(query.Value))) & (Convert.ToInt64(value))) == Convert.ToInt64(valueConverter(query.Value)) };

        default:
          return new InMemoryQueryResult() { Result = false };
      }
    }

    #endregion
  }
}
