using System;

namespace welvanix.technologies.core.extensions
{
    /// <summary>
    /// Provides methods to work with User Name Extension
    /// </summary>
    public static class UserNameExtension
    {
        private static readonly char[] AccountNameSeparators = { '\\', '/', '@' };
        public static bool TrySplit(this string userAndDomainName, out string domainName, out string userName)
        {
            domainName = null;
            userName = null;
            // Empty pieces are removed, so "\alice" gives one part and therefore an empty domain.
            var accounts = userAndDomainName.Split(AccountNameSeparators, StringSplitOptions.RemoveEmptyEntries);
            switch (accounts.Length)
            {
                case 1:
                    domainName = string.Empty;
                    userName = accounts[0];
                    break;
                case 2:
                    // Any '@' means UPN order: "alice@corp" gives domain "corp", while
                    // "corp\alice" gives the same domain from the first part.
                    if (userAndDomainName.Contains("@"))
                    {
                        domainName = accounts[1];
                        userName = accounts[0];
                    }
                    else
                    {
                        domainName = accounts[0];
                        userName = accounts[1];
                    }
                    break;
                // No parts, as with an empty string, or three or more, as in "a\b@c", return false
                // with both outputs left null.
                default:
                    return false;
            }

            return true;
        }
    }
}
