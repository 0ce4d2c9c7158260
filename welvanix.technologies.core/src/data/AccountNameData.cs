/*
 * Holds an account name as a plain string next to a localized predefined name.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.core.data
{
    public sealed class AccountNameData
    {
        public string Name { get; set; }
        public LanguageStringData PredefinedName { get; set; }
    }
}
