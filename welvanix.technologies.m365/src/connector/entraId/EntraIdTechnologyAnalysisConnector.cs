/*
 * Supplies no related accounts for analyzer hints or modify actions. Both methods return empty
 * arrays rather than null, so callers can enumerate the result without checks.
 */
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;
using System;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyAnalysisConnector : ITechnologyAnalysisConnector
{
    #region ITechnologyAnalysisConnector implementation

    public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint)
    {
        return Array.Empty<AccountReferenceData>();
    }

    public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction)
    {
        return Array.Empty<AccountReferenceData>();
    }

    #endregion
}
