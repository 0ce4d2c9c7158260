/*
 * Feature that builds account references from configured strings or from a query, limited to the
 * given reference types, and tests one reference id, passing the outcome to a success or a failure
 * callback.
 */
using System;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.interfaces.accounts
{
    public interface IAccountReferenceUtility : IFeature
    {
        AccountReferenceData[] BuildAccountReferences(string[] configuredAccountReferences, int[] accountReferenceTypes);
        void TestAccountReference(string accountReferenceId, int[] accountReferenceTypes, bool allowUntestedSid, bool allowMultipleResults, Action<AccountReferenceData> testSuccess, Action<string> testFailure);
        AccountReferenceData[] EvaluateAccountReferenceQuery(string accountReferenceQuery, int[] accountReferenceTypes);
    }
}
