/*
 * Evaluates query leaves against a single account by turning each supported field into a string
 * that the base loop in InMemoryQueryProcessor can test. Fields over the account's properties and
 * references read cursor indices held on the instance. GetNextQueryObject advances the matching
 * cursor and hands back the same account, so the base loop extracts again and tries the next
 * element until one matches or the array runs out. Relation fields come from the relation given at
 * construction and are available only in query modes 2 and 3. Reference objects are compared by
 * deserializing both sides rather than by string equality.
 */
using System;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.serialization;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.services.query
{
  public sealed class InMemoryAccountQueryProcessor : InMemoryQueryProcessor<AccountData>
  {
    #region Private Members

    /// <summary>
    /// Decides equality of the deserialized references in CompareValues for the
    /// AccountReferenceObject field.
    /// </summary>
    private readonly AccountReferenceEqualityComparer comparer = new AccountReferenceEqualityComparer();
    private readonly IObjectSerializer objectSerializer;
    /// <summary>
    /// Only the values 2 and 3 are checked; in those modes the three relation fields are accepted
    /// by GetFieldExtractor and GetValueConverter.
    /// </summary>
    private readonly int accountQueryMode;
    private readonly AccountRelationData accountRelation;
    private readonly AccountData account;
    /// <summary>
    /// Cursor into AccountReferences shared by all four AccountReference fields; the extractor
    /// lambdas read it when they run, not when they are created.
    /// </summary>
    private int accountReferenceIndex;
    /// <summary>
    /// Cursor into Properties used by both AccountPropertyName and AccountPropertyValue, but
    /// advanced only for the name field.
    /// </summary>
    private int propertyNameIndex;
    /// <summary>
    /// Cursor into the Values of the property at propertyNameIndex, advanced only for
    /// AccountPropertyValue.
    /// </summary>
    private int propertyValueIndex;

    #endregion

    #region Constructors

    #region InMemoryAccountQueryProcessor()

    public InMemoryAccountQueryProcessor(
      IObjectSerializer objectSerializer,
      Int32 accountQueryMode,
      AccountRelationData accountRelation,
      AccountData account
    )
    {
      this.objectSerializer = objectSerializer;
      this.accountQueryMode = accountQueryMode;
      this.accountRelation = accountRelation;
      this.account = account;
    }

    #endregion

    #endregion

    /// <summary>
    /// The base loop starts from this account, and GetNextQueryObject keeps returning the same
    /// instance while a cursor can still advance.
    /// </summary>
    protected override AccountData GetQueryObject()
    {
        return account;
    }

    /// <summary>
    /// Every extractor yields a string, so comparisons against query text are ordinal string
    /// equality after the converter runs, reference objects aside (see CompareValues).
    /// </summary>
    protected override Func<AccountData, object> GetFieldExtractor(String fieldName)
    {
      switch(fieldName)
      {
        case "AccountId":
          return account => account.Id.ToString();
        case "AccountType":
          return account => account.Type.ToString();
        case "AccountFlags":
          return account => account.Flags.ToString();
        case "AccountIsActive":
          return account => account.IsActive.ToString();
        case "AccountWhenDeleted":
          return account => account.WhenDeleted.Ticks.ToString();
        case "AccountTechnologyId":
          return account => account.TechnologyId.ToString();
        case "AccountClaimId":
          return account => account.ClaimId.ToString();
        case "AccountScanId":
          return account => account.ScanId.ToString();
        case "AccountResourceId":
          return account => account.ResourceId.ToString();
        case "AccountResourceReferenceId":
          return account => account.ResourceReferenceId.ToString();
        case "AccountName":
          return account => account.Name;
        case "AccountPropertyName":
          // A missing array or an index past its end yields the literal text "null", so a query
          // for the value "null" matches an account with no element at the cursor.
          return account => account.Properties?.Length > propertyNameIndex ? account.Properties[propertyNameIndex].Name : "null";
        case "AccountPropertyValue":
          return account => account.Properties?.Length > propertyNameIndex && account.Properties[propertyNameIndex].Values.Length > propertyValueIndex ? account.Properties[propertyNameIndex].Values[propertyValueIndex] : "null";
        case "AccountReferenceObject":
          return account => account.AccountReferences?.Length > accountReferenceIndex ? this.objectSerializer.Serialize(account.AccountReferences[accountReferenceIndex], false) : "null";
        case "AccountReferenceValue":
          return account => account.AccountReferences?.Length > accountReferenceIndex ? account.AccountReferences[accountReferenceIndex].Id : "null";
        case "AccountReferenceType":
          return account => account.AccountReferences?.Length > accountReferenceIndex ? account.AccountReferences[accountReferenceIndex].Type.ToString() : "null";
        case "AccountReferenceClaimId":
          return account => account.AccountReferences?.Length > accountReferenceIndex ? account.AccountReferences[accountReferenceIndex].ClaimId.ToString() : "null";
        default:
          // Relation fields are looked up only after every account field has missed; outside modes
          // 2 and 3 they fall through to NotSupportedException.
          if (this.accountQueryMode is 2 or 3)
          {
            switch (fieldName)
            {
              case "AccountRelationDirect":
                // These ignore the lambda argument and read the relation passed to the
                // constructor, so every step of the base loop sees the same value.
                return account => this.accountRelation.IsDirect.ToString();
              case "AccountRelationIndirect":
                return account => this.accountRelation.IndirectCount.ToString();
              case "AccountRelationLevel":
                return account => this.accountRelation.Level.ToString();
            }
          }
          throw new NotSupportedException();
      }
    }

    protected override Func<String, object> GetValueConverter(String fieldName)
    {
      switch(fieldName)
      {
        case "AccountId":
        case "AccountType":
        case "AccountFlags":
        case "AccountTechnologyId":
        case "AccountClaimId":
        case "AccountScanId":
        case "AccountResourceId":
        case "AccountResourceReferenceId":
        case "AccountIsActive":
        case "AccountWhenDeleted":
          return v => v;
        case "AccountName":
          // Surrounding double quotes are stripped from the query text, so a quoted abc becomes
          // abc before the ordinal Equals against Name.
          return v => v.Trim('\"');
        case "AccountReferenceObject":
        case "AccountReferenceValue":
        case "AccountReferenceType":
        case "AccountReferenceClaimId":
          return v => v;
        default:
          if (this.accountQueryMode is 2 or 3)
          {
            if (fieldName is "AccountRelationDirect" or "AccountRelationIndirect" or "AccountRelationLevel")
            {
              return v => v;
            }
          }
          throw new NotSupportedException();
      }
    }

    // The query holds a reference object serialized with type information, the extractor without.
    protected override int CompareValues(string fieldName, object value1, object value2) => fieldName != "AccountReferenceObject" ? base.CompareValues(fieldName, value1, value2)
      : this.comparer.Equals(this.objectSerializer.Deserialize<AccountReferenceData>((string)value1, false), this.objectSerializer.Deserialize<AccountReferenceData>((string)value2, false)) ? 0 : 1;

    /// <summary>
    /// Object-type queries are rejected for accounts with NotSupportedException.
    /// </summary>
    protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returning the same account with a moved cursor makes the base loop extract again, while
    /// falling through to the base returns default and ends the loop. With three references the
    /// index goes 0, 1, 2, then 3 &gt; 3 fails and the search stops.
    /// </summary>
    protected override AccountData GetNextQueryObject(string fieldName, QueryData query, AccountData queryObject)
    {
      switch (fieldName)
      {
        case "AccountReferenceObject":
        case "AccountReferenceValue":
        case "AccountReferenceType":
        case "AccountReferenceClaimId":
          if (this.account.AccountReferences?.Length > this.accountReferenceIndex + 1)
          {
            this.accountReferenceIndex++;
            return this.account;
          }
          break;
        case "AccountPropertyName":
          if (this.account.Properties?.Length > this.propertyNameIndex + 1)
          {
            this.propertyNameIndex++;
            return this.account;
          }
          break;
        case "AccountPropertyValue":
          // Only the value cursor moves here, so AccountPropertyValue searches the values of the
          // one property at propertyNameIndex and never moves on to other properties.
          if (this.account.Properties?.Length > this.propertyNameIndex && this.account.Properties[this.propertyNameIndex].Values.Length > this.propertyValueIndex + 1)
          {
            this.propertyValueIndex++;
            return this.account;
          }
          break;
      }
      return base.GetNextQueryObject(fieldName, query, queryObject);
    }
  }
}
