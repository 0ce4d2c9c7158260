/*
 * Holds the result of comparing two access control lists: the owner before and after, plus the
 * entries removed and added.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.resource;
using System.Security.AccessControl;

namespace welvanix.technologies.core.data
{
    public sealed class AccessControlListDifferencesData
    {
        public AccountReferenceData OldOwner { get; set; }
        public AccountReferenceData NewOwner { get; set; }

        /// <summary>
        /// Both entry arrays start empty rather than null, so a comparison with no entry changes
        /// can be iterated without null checks.
        /// </summary>
        public AccessControlListEntryData[] RemovedAces { get; set; } = new AccessControlListEntryData[0];
        public AccessControlListEntryData[] AddedAces { get; set; } = new AccessControlListEntryData[0];
    }
}
