/*
 * Handles creator owner ACEs whose access right has no bits in 0xF0000000. For children of type
 * 0x40000000 it re-adds the creator owner ACE and registers a predicate that skips the child's
 * matching owner ACE. For type 0x20000080 it reissues the ACE for the child ACL's owner.
 * IsResponsible selects the flag and child-type pairs that CalculateChildAces acts on.
 */
#region Using Directives

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.scanner;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This <see cref="IChildAcesCalculator"/> inherits creator owner ACEs without generic rights.
	/// </summary>
	public sealed class NonGenericOnlyCreatorOwnerChildAcesCalculator : ChildAcesCalculator
	{

		#region Private Fields

		/// <summary>
		/// Instance comparer used only by the skip predicate; IsResponsible uses the inherited
		/// static AccountReferenceComparer.
		/// </summary>
		private readonly AccountReferenceEqualityComparer accountReferenceComparer = new AccountReferenceEqualityComparer();

		#endregion

		#region Public Methods

		public override bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			// && binds tighter than ||, so simple flag 6 matches any child type, flag 2 matches
			// only child type 0x40000020 and flag 4 matches only 0x20000080.
			return AccountReferenceComparer.Equals(CreatorOwnerAccountReference, parentAce.AccountReference) // only for creator owner ACEs
				&& (parentAceAccessRight & 0xF0000000L) == 0L // no GENERIC rights involved
				&& (parentAce.HierarchyFlags.ToSimpleHierarchyFlags() == 6
					|| parentAce.HierarchyFlags.ToSimpleHierarchyFlags() == 2 && childObjectType == 0x40000020
					|| parentAce.HierarchyFlags.ToSimpleHierarchyFlags() == 4 && childObjectType == 0x20000080);
		}

		public override ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			var result = new ChildAcesCalculationResultData();

			if (ObjectTypes.IsTypeOf(childObjectType, 0x40000000))
			{
				byte hFlags = parentAce.HierarchyFlags.ToSimpleHierarchyFlags();
				if (hFlags == 2 || hFlags == 6)
				{
					result.ChildAces.AddRange(new []
					{
						new AccessControlListEntryData
						{
							AccessMask = parentAce.AccessMask,
							AccessType = parentAce.AccessType,
							AccountReference = CreatorOwnerAccountReference,
							ExtendedProperties = parentAce.ExtendedProperties,
							HierarchyFlags = parentAce.HierarchyFlags,
							Purpose = parentAce.Purpose,
							IsInherited = true,
							Rights = parentAce.Rights
						}
					});
					// The predicate captures parentAce and childAcl. It matches child ACEs that
					// have the same access type and Rights, whose account is the child ACL's
					// owner, and that are inherited or carry simple flag 1.
					result.SkipChildAcePredicates.Add(childAce => childAce.AccessType == parentAce.AccessType &&
						childAce.Rights.Equals(parentAce.Rights) &&
						accountReferenceComparer.Equals(childAce.AccountReference, childAcl.OwnerAccountReference) &&
						(childAce.IsInherited || childAce.HierarchyFlags.ToSimpleHierarchyFlags() == 1));
				}
			}
			else if (ObjectTypes.IsTypeOf(childObjectType, 0x20000080))
			{
				byte hFlags = parentAce.HierarchyFlags.ToSimpleHierarchyFlags();
				if (hFlags == 4 || hFlags == 6)
				{
					// Simple flag 4 is set on the new owner ACE. Any other flag and type
					// combination leaves the result empty.
					result.ChildAces.Add(new AccessControlListEntryData
					{
						AccessMask = parentAce.AccessMask, AccessType = parentAce.AccessType,
						AccountReference = childAcl.OwnerAccountReference, ExtendedProperties = parentAce.ExtendedProperties,
						HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 4), Purpose = parentAce.Purpose,
						IsInherited = true, Rights = parentAce.Rights
					});
				}
			}

			return result;
		}

		#endregion

	}
}
