/*
 * Supplies the Entra ID variant of the account-relation system analyzer. All behavior comes from
 * the base class, and the only member overridden here is AnalyzerId.
 */
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.analyzers.system;
using welvanix.technologies.m365.constants;

namespace welvanix.technologies.m365.analyzer
{
    public sealed class EntraIdAccountRelationAnalyzerService : AccountRelationSystemAnalyzerService
    {
        public const string Id = "entraId.accountRelation";

        public override string AnalyzerId => Id;
    }
}
