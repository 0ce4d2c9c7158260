/*
 * Returns the account references related to an analyzer hint or to a modify action, with one
 * method for each.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using welvanix.core.framework.data.security;
    using welvanix.technologies.core.data.analyzer;
    using welvanix.technologies.core.data.modification;

    public interface ITechnologyAnalysisConnector
    {
        public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint);

        public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction);
    }
}
