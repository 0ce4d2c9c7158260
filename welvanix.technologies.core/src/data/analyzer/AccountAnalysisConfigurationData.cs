/*
 * Empty sealed class: it has no members and carries no settings.
 */
namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AccountAnalysisConfigurationData
    {
    }
}
