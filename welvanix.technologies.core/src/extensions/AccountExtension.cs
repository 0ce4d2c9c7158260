/*
 * Builds a display name for an account. It tries the known names first, then the identifiers
 * stored in its account references.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.accounts;
using System.Linq;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.extensions
{
	public static class AccountExtension
	{
		#region Methods

		public static LanguageStringData GetDisplayName(this AccountData account, ServiceManager serviceManager)
		{
			// The order of preference is WellKnownName, then Name if it is not empty, then the Id
			// of the first SID reference, then of the first name reference, then of any reference,
			// and finally the text "Unknown". A null account reaches "Unknown".
			return account?.WellKnownName ??
				   (string.IsNullOrEmpty(account?.Name)
						? (account?.AccountReferences?.FirstOrDefault(ar => ar.Type == AccountReferenceTypes.SidType)?.Id.ToLanguageString() ??
						   account?.AccountReferences?.FirstOrDefault(ar => ar.Type == AccountReferenceTypes.NameType)?.Id.ToLanguageString() ??
						   account?.AccountReferences?.FirstOrDefault(ar => ar.Type == AccountReferenceTypes.NameType)?.Id.ToLanguageString() ??
						   account?.AccountReferences?.FirstOrDefault()?.Id.ToLanguageString() ??
						   "Unknown".ToLanguageString()) : account.Name.ToLanguageString());
		}

		#endregion
	}
}
