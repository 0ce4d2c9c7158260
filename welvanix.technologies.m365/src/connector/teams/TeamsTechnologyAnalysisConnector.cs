/*
 * Reports no related accounts for Teams analyzer hints or modify actions. Both methods ignore
 * their input and return an empty array, never null.
 */
using System;

using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

public sealed class TeamsTechnologyAnalysisConnector : ITechnologyAnalysisConnector
{
    public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint) =>
        Array.Empty<AccountReferenceData>();

    public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction) =>
        Array.Empty<AccountReferenceData>();
}
