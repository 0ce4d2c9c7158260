/*
 * Base for connectors that fabricate ACLs for simulated resources. BuildAcl draws every choice
 * from the caller's Random: whether the ACL breaks inheritance, how many explicit entries it gets,
 * which simulated domain accounts they name, their rights, and the owner. When inheritance is
 * kept, it instead copies the parent's container-inheriting entries as inherited ones. Account
 * SIDs are built as the domain SID plus a relative id from 2000 upward, with users first, then
 * groups, then an unresolved range above both.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.data.simulation;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.simulators;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.connector
{
    public abstract class SimulationTechnologyResourceConnector
    {
        protected readonly ValueSimulator valueSimulator = new ValueSimulator();

        protected SimulationTechnologyResourceConnector()
        {
        }

        protected AccessControlListData BuildAcl(Random random, AclSimulationConfigurationData aclSimulationConfiguration, DomainSimulationConfigurationData domainSimulationConfiguration, ResourceData parentResource, string uri)
        {
            // A missing parent ACL always gets its own ACL. Otherwise
            // DisabledInheritancePercentage acts as a percent chance against Next(100), which
            // returns 0..99: a value of 30 is true for draws 0..29. Short-circuiting skips the
            // draw when there is no parent ACL, which shifts every later value taken from the same
            // Random.
            bool inheritanceDisabled = parentResource?.Acl?.Aces == null ||
                aclSimulationConfiguration.DisabledInheritancePercentage > random.Next(100);

            List<AccessControlListEntryData> simulatedAces = new List<AccessControlListEntryData>();

            bool originalAcl = inheritanceDisabled;

            if (originalAcl == true)
            {
                // The count is uniform over the inclusive range from AclMinAceCount to
                // AclMaxAceCount: min 2 and max 5 gives 2 + Next(4), so 2..5. If max is more than
                // one below min, the argument is negative, which Random.Next rejects.
                int aceCount = aclSimulationConfiguration.AclMinAceCount + random.Next(aclSimulationConfiguration.AclMaxAceCount - aclSimulationConfiguration.AclMinAceCount + 1);

                for (int i = 0; i < aceCount; i++)
                {
                    int accountRidOffset;

                    // Offsets are laid out as users 0..UserCount-1, then groups
                    // UserCount..UserCount+GroupCount-1, then up to 100 ids past both for SIDs
                    // that match no simulated account. With 10 users and 5 groups, an unresolved
                    // draw falls in 15..114, giving relative ids 2015..2114.
                    if (aclSimulationConfiguration.UnresolvedSidPercentage > random.Next(100))
                    {
                        accountRidOffset = domainSimulationConfiguration.UserCount + domainSimulationConfiguration.GroupCount + random.Next(100);
                    }
                    else if (aclSimulationConfiguration.DirectUserPercentage > random.Next(100))
                    {
                        // Random.Next(0) returns 0, so with no users this still picks offset 0.
                        accountRidOffset = random.Next(domainSimulationConfiguration.UserCount);
                    }
                    else
                    {
                        accountRidOffset = domainSimulationConfiguration.UserCount + random.Next(domainSimulationConfiguration.GroupCount);
                    }

                    AccessControlListEntryData simulatedAce = new AccessControlListEntryData()
                    {
                        AccountReference = string.Format("{0}-{1}", domainSimulationConfiguration.DomainSid, 2000 + accountRidOffset).ToAccountReference(AccountReferenceTypes.SidType),
                        IsInherited = false,
                        AccessType = (byte)AccessControlListEntryTypes.AllowType,
                        Purpose = AccessControlListEntryPurpose.DirectAccessControlListEntry,
                        HierarchyFlags = (byte)InheritanceFlags.ContainerInherit | (byte)InheritanceFlags.ObjectInherit,
                        Rights = commonRights[random.Next(commonRights.Length)]
                    };

                    // The access mask is the same decimal string as the chosen rights.
                    simulatedAce.AccessMask = simulatedAce.Rights;

                    simulatedAces.Add(simulatedAce);
                }
            }
            else
            {
                // Only container-inheriting parent entries pass down. Each copy is marked
                // inherited and keeps the parent's type, purpose, flags, rights and mask.
                foreach (AccessControlListEntryData parentAce in parentResource.Acl.Aces)
                {
                    if (!(parentAce.IsContainerInherit))
                        continue;

                    simulatedAces.Add(new AccessControlListEntryData()
                    {
                        AccountReference = parentAce.AccountReference,
                        IsInherited = true,
                        AccessType = parentAce.AccessType,
                        Purpose = parentAce.Purpose,
                        HierarchyFlags = parentAce.HierarchyFlags,
                        Rights = parentAce.Rights,
                        AccessMask = parentAce.AccessMask
                    });
                }
            }

            // The owner is random when the parent has no owner or the RandomOwnerPercentage draw
            // hits; otherwise the parent's owner is reused. The random pick spans users and groups
            // but never the unresolved range. When the parent has no owner, the percentage draw is
            // skipped.
            AccessControlListData simulatedAcl = new AccessControlListData()
            {
                IsProtected = inheritanceDisabled,
                OwnerAccountReference = parentResource?.Acl?.OwnerAccountReference == null || aclSimulationConfiguration.RandomOwnerPercentage > random.Next(100) ? string.Format("{0}-{1}", domainSimulationConfiguration.DomainSid, 2000 + random.Next(domainSimulationConfiguration.UserCount + domainSimulationConfiguration.GroupCount)).ToAccountReference(AccountReferenceTypes.SidType) : parentResource.Acl.OwnerAccountReference,
                Aces = simulatedAces.ToArray()
            };

            return simulatedAcl;
        }

        /// <summary>
        /// Decimal access-mask strings; each explicit simulated entry picks one uniformly.
        /// </summary>
        private readonly string[] commonRights = new string[]
        {
            "983551",
            "197055",
            "131241",
            "131209",
            "278"
        };
    }
}
