using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>An analysis connector instance is used to perform some special operations before running the analysis or hint adjustment.</summary>
    public sealed class WindowsLocalAccountTechnologyAnalysisConnector : ITechnologyAnalysisConnector
    {
        /// <summary>
        /// Hints produce no extra related accounts for local accounts.
        /// </summary>
        public AccountReferenceData[] GetAnalyzerHintRelationAccountReferences(AnalyzerHintData hint)
        {
            return new AccountReferenceData[0]; // we do nothing
        }

        /// <summary>
        /// Modify actions produce no extra related accounts either.
        /// </summary>
        public AccountReferenceData[] GetModifyActionRelationAccountReferences(ModifyActionData modifyAction)
        {
            return new AccountReferenceData[0]; // we do nothing
        }
    }
}
