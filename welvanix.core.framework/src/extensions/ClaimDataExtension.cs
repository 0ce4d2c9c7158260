/*
 * Extension helpers read a claim's account references, picking one name reference by a length
 * ordering or filtering references by a numeric type.
 */
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using System;
using System.Linq;

namespace welvanix.core.framework.extensions
{
    public static class ClaimDataExtension
    {
        /// <summary>
        /// Both comparisons order by length only, so equal-length names tie and the unstable
        /// Array.Sort may put either first.
        /// </summary>
        public static readonly Comparison<string> ShortestName = (n1, n2) => n1.Length.CompareTo(n2.Length);
        public static readonly Comparison<string> LongestName = (n1, n2) => n2.Length.CompareTo(n1.Length);

        public static string GetClaimName(this ClaimData claim, Comparison<string>? comparison = null)
        {
            // Only unique-name references count; the shortest name wins unless another comparison
            // is given, and without names the result is an empty string.
            var names = claim.AccountReferences.Where(ar => ar.Type == AccountReferenceTypes.NameType).Select(ar => ar.Id).ToArray();
            Array.Sort(names, comparison ?? ShortestName);
            if (names.Length == 0) return string.Empty;
            return names[0];
        }

        /// <summary>
        /// Matches keep their order in AccountReferences, and a type with no match gives an empty
        /// array.
        /// </summary>
        public static AccountReferenceData[] GetClaimAccountReferences(this ClaimData claim, int accountReferenceType) => claim.AccountReferences.Where(ar => ar.Type == accountReferenceType).ToArray();
    }
}
