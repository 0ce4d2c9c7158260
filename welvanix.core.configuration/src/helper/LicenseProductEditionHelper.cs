/*
 * Maps a product edition value to a localized label. Only a boxed int zero gives the None label.
 * Any other value, including null or a long zero, gives the Suite label.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;

using welvanix.core.configuration.helper;

namespace welvanix.core.configuration.helper
{
    public static class LicenseProductEditionHelper
    {
        public static LanguageStringData ToLanguageString(object value)
        {
            if (value is int i && i == 0)
            {
                return StringResources.LPE_None.ToLanguageString();
            }

            return StringResources.LPE_Suite.ToLanguageString();
        }
    }
}
