/*
 * Compares a file-system child ACL with the ACEs it would inherit from its parent ACL, either as a
 * yes/no check or as lists of removed and added ACEs plus any owner change. For each parent ACE,
 * the calculator array is walked in order, and the first calculator that declares itself
 * responsible supplies expected child ACEs and predicates for child ACEs to ignore. Both
 * comparison methods then drop ignored ACEs on both sides. Each remaining actual child ACE is
 * paired with one expected ACE by account, access type, exact rights string and simplified
 * hierarchy flags, and whatever stays unpaired is the difference.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.connector;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.fileSystem.connector.childAcesCalculator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.fileSystem.connector
{
    public sealed class FileSystemTechnologyAccessControlListConnector : TechnologyAccessControlListConnector
    {

        /// <summary>
        /// https://technet.microsoft.com/en-us/library/Cc961983.
        /// </summary>
        private readonly IChildAcesCalculator[] acesCalculators;

        /// <summary>
        /// Order matters: both comparison methods stop at the first calculator whose IsResponsible
        /// accepts a parent ACE, so a later entry only sees parent ACEs that every earlier entry
        /// declined.
        /// </summary>
        public FileSystemTechnologyAccessControlListConnector()
        {
            this.acesCalculators = new IChildAcesCalculator[] 
            {
                new GenericRightNoCreatorOwnerChildAcesCalculator(268435456, 2032127), // GENERIC_ALL

                new GenericRightNoCreatorOwnerChildAcesCalculator(1073741824, 131350), // GENERIC_WRITE

                new GenericRightNoCreatorOwnerChildAcesCalculator(int.MinValue, 131209), // GENERIC_READ

                new GenericRightNoCreatorOwnerChildAcesCalculator(536870912, 131232), // GENERIC_EXECUTE

                new GenericRightNoCreatorOwnerChildAcesCalculator(-1073741824, 131487), // GENERIC_READ | GENERIC_WRITE

                new GenericRightNoCreatorOwnerChildAcesCalculator(-1610612736, 131241), // GENERIC_READ | GENERIC_EXECUTE

                new GenericRightNoCreatorOwnerChildAcesCalculator(1610612736, 131510), // GENERIC_WRITE | GENERIC_EXECUTE

                new GenericRightNoCreatorOwnerChildAcesCalculator(-536870912, 131519), // GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE

                new NonGenericRightNoCreatorOwnerChildAcesCalculator(),

                new NonGenericOnlyCreatorOwnerChildAcesCalculator(),

                new EmptyChildAcesCalculator()
            };
        }

        /// <summary>
        /// ACEs with the same AccessType and HierarchyFlags are merged. The second lambda parses
        /// both Rights strings as long, ORs them and writes the decimal result back into ace1, so
        /// "1" and "6" become "7". A non-numeric Rights value makes long.Parse throw.
        /// </summary>
        public override AccessControlListData CondenseAcl(AccessControlListData acl)
        {
            return acl.Condense(
                (AccessControlListEntryData ace1, AccessControlListEntryData ace2) => (ace1.AccessType == ace2.AccessType) && (ace1.HierarchyFlags == ace2.HierarchyFlags),
                (AccessControlListEntryData ace1, AccessControlListEntryData ace2) => ace1.Rights = (long.Parse(ace1.Rights) | long.Parse(ace2.Rights)).ToString());
        }

        protected override bool AreAcesDifferent(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences)
        {
            // The base checks run first, and any difference they report ends the method; only when
            // they find none are the individual ACEs compared.
            if (base.AreAcesDifferent(parentObjectType, parentAcl, childObjectType, childAcl, isRoot, ignoredAccountReferences)) return true;

            List<AccessControlListEntryData> expectedChildAces = new List<AccessControlListEntryData>();
            List<Predicate<AccessControlListEntryData>> skipChildAcePredicates = new List<Predicate<AccessControlListEntryData>>();
            foreach (AccessControlListEntryData parentAce in parentAcl.Aces)
            {
                // Rights are held as decimal strings; int.Parse throws on a non-numeric or
                // out-of-int-range value, which aborts the whole comparison.
                int childAceRights = int.Parse(parentAce.Rights);

                foreach (IChildAcesCalculator acesCalculator in this.acesCalculators)
                {
                    if (acesCalculator.IsResponsible(parentAce, childAceRights, childObjectType))
                    {
                        var result = acesCalculator.CalculateChildAces(parentAcl, childAcl, parentAce, childAceRights, childObjectType);

                        expectedChildAces.AddRange(result.ChildAces);
                        skipChildAcePredicates.AddRange(result.SkipChildAcePredicates);
                        // Only the first responsible calculator contributes for this parent ACE.
                        break;
                    }
                }
            }

            // With no skip predicates, every actual and expected ACE must pair one-to-one, so
            // unequal counts, say 3 expected against 2 actual, already prove a difference.
            if(skipChildAcePredicates.Count == 0 && expectedChildAces.Count != childAcl.Aces.Length)
            {
                return true;
            }
            else if (skipChildAcePredicates.Count > 0)
            {
                // Expected ACEs that a skip predicate matches are dropped too, so ignored entries
                // are left out on both sides before pairing.
                expectedChildAces.RemoveAll(ace => skipChildAcePredicates.Any(skipChildAcePredicate => skipChildAcePredicate(ace)));
            }

            var foundChildAces = new HashSet<AccessControlListEntryData>(childAcl.Aces);

            foreach (AccessControlListEntryData foundChildAce in childAcl.Aces)
            {
                if(skipChildAcePredicates.Any(skipChildAcePredicate => skipChildAcePredicate(foundChildAce)))
                {
                    foundChildAces.Remove(foundChildAce);
                }
                else
                {
                    // Pairing needs the same account by the inherited comparer and the same access
                    // type. Rights must match as strings compared ordinally, so "131209" and
                    // "0131209" differ. Only the simplified forms of the hierarchy flags are
                    // compared.
                    var expectedChildAce = expectedChildAces.FirstOrDefault(ace =>
                        this.accountReferenceComparer.Equals(ace.AccountReference, foundChildAce.AccountReference)
                        && ace.AccessType == foundChildAce.AccessType
                        && ace.Rights.Equals(foundChildAce.Rights, StringComparison.Ordinal)
                        && ace.HierarchyFlags.ToSimpleHierarchyFlags() == foundChildAce.HierarchyFlags.ToSimpleHierarchyFlags());

                    if (expectedChildAce != null)
                    {
                        foundChildAces.Remove(foundChildAce);
                        // Removing the paired expected ACE means two identical actual ACEs need
                        // two expected ones; against a single expected ACE the second one is a
                        // difference.
                        expectedChildAces.Remove(expectedChildAce);
                    }
                    else
                    {
                        // An actual ACE with no expected partner is a difference, and the
                        // remaining child ACEs are not examined.
                        return true;
                    }
                }
            }

            return expectedChildAces.Count > 0 || foundChildAces.Count > 0;
        }

        /// <summary>
        /// Unlike AreAcesDifferent, this method does not call the base check. It deduplicates
        /// expected ACEs with AccessControlListEntryEqualityComparer and has no count shortcut or
        /// early exit, so every unpaired ACE on either side is collected.
        /// </summary>
        public override AccessControlListDifferencesData CalculateAclDifferences(int parentObjectType, AccessControlListData parentAcl, int childObjectType, AccessControlListData childAcl, bool isRoot, AccountReferenceData[] ignoredAccountReferences, ITechnologyAccessRightConnector accessRightConnector, Dictionary<string, AccessRightCategoryData> categories)
        {
            List<AccessControlListEntryData> expectedChildAces = new List<AccessControlListEntryData>();
            List<Predicate<AccessControlListEntryData>> skipChildAcePredicates = new List<Predicate<AccessControlListEntryData>>();
            var aceComparer = new AccessControlListEntryEqualityComparer();

            foreach (AccessControlListEntryData parentAce in parentAcl.Aces)
            {
                int childAceRights = int.Parse(parentAce.Rights);

                foreach (IChildAcesCalculator acesCalculator in this.acesCalculators)
                {
                    if (acesCalculator.IsResponsible(parentAce, childAceRights, childObjectType))
                    {
                        var result = acesCalculator.CalculateChildAces(parentAcl, childAcl, parentAce, childAceRights, childObjectType);

                        foreach (var childAce in result.ChildAces)
                        {
                            // When two parent ACEs yield the same child ACE, it is expected only
                            // once in the child.
                            if(!expectedChildAces.Any(ace => aceComparer.Equals(ace, childAce)))
                            {
                                expectedChildAces.Add(childAce);
                            }
                        }

                        skipChildAcePredicates.AddRange(result.SkipChildAcePredicates);
                        break;
                    }
                }
            }

            if (skipChildAcePredicates.Count > 0)
            {
                expectedChildAces.RemoveAll(ace => skipChildAcePredicates.Any(skipChildAcePredicate => skipChildAcePredicate(ace)));
            }
            
            var foundChildAces = new HashSet<AccessControlListEntryData>(childAcl.Aces);

            foreach (AccessControlListEntryData foundChildAce in childAcl.Aces)
            {
                if(skipChildAcePredicates.Any(skipChildAcePredicate => skipChildAcePredicate(foundChildAce)))
                {
                    foundChildAces.Remove(foundChildAce);
                }
                else
                {
                    var expectedChildAce = expectedChildAces.FirstOrDefault(ace =>
                        this.accountReferenceComparer.Equals(ace.AccountReference, foundChildAce.AccountReference)
                        && ace.AccessType == foundChildAce.AccessType
                        && ace.Rights.Equals(foundChildAce.Rights, StringComparison.Ordinal)
                        && ace.HierarchyFlags.ToSimpleHierarchyFlags() == foundChildAce.HierarchyFlags.ToSimpleHierarchyFlags());

                    // Unpaired actual ACEs stay in foundChildAces and are reported as added ACEs.
                    if (expectedChildAce != null)
                    {
                        foundChildAces.Remove(foundChildAce);
                        expectedChildAces.Remove(expectedChildAce);
                    }
                }
            }

            // Owners are reported only when they differ, with the parent's as OldOwner and the
            // child's as NewOwner; otherwise both are null.
            var isOwnerEqual = this.accountReferenceComparer.Equals(parentAcl.OwnerAccountReference, childAcl.OwnerAccountReference);
            return new AccessControlListDifferencesData()
            {
                OldOwner = isOwnerEqual ? null : parentAcl.OwnerAccountReference,
                NewOwner = isOwnerEqual ? null : childAcl.OwnerAccountReference,
                RemovedAces = expectedChildAces.Select(ace =>
                {
                    // The Select runs during ToArray and sets the category on the expected ACE
                    // objects that came from the calculators, before they are reported as removed.
                    ace.AccessRightCategoryId = accessRightConnector.CalculateCategory(categories, ace);
                    return ace;
                }).ToArray(),
                AddedAces = foundChildAces.ToArray()
            };
        }
    }
}
