/*
 * Copies ACEs that are neither creator owner nor generic to the child as inherited ACEs, with
 * remapped hierarchy flags. After IsResponsible accepts an ACE, CalculateChildAces returns exactly
 * one child ACE.
 */
#region Using Directives

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This <see cref="IChildAcesCalculator"/> copies ACEs with non-generic rights and non-basic type where generic read ACEs are copied for IOOnly flagged ACEs.
	/// </summary>
	public sealed class NonGenericRightNoCreatorOwnerChildAcesCalculator : ChildAcesCalculator
	{

		#region Public Methods

		public override bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			// Rejects the creator owner account, any access right with bits in 0xF0000000, and
			// simple flag 1.
			return !AccountReferenceComparer.Equals(CreatorOwnerAccountReference, parentAce.AccountReference)
				   && (parentAceAccessRight & 0xF0000000L) == 0L
				   && parentAce.HierarchyFlags.ToSimpleHierarchyFlags() != 1;
		}

		public override ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			// Simple flags 3, 4 and 7 are kept, 5 becomes 4, 6 becomes 7 and 2 becomes 3, each
			// converted back with ToHierarchyFlags. Any other value leaves 0. For example, a
			// parent with flag 2 gives the child ToHierarchyFlags(3).
			byte hFlags = 0;
			switch (parentAce.HierarchyFlags.ToSimpleHierarchyFlags())
			{
				case 3:
				case 4:
				case 7:
					hFlags = HierarchyFlagsExtension.ToHierarchyFlags(parentAce.HierarchyFlags.ToSimpleHierarchyFlags());
					break;
				case 5:
					hFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 4);
					break;
				case 6:
					hFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 7);
					break;
				case 2:
					hFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 3);
					break;
			}

			var result = new ChildAcesCalculationResultData();
			result.ChildAces.Add(new AccessControlListEntryData
			{
				AccessMask = parentAce.AccessMask, AccessType = parentAce.AccessType,
				AccountReference = parentAce.AccountReference, ExtendedProperties = parentAce.ExtendedProperties,
				HierarchyFlags = hFlags, Purpose = parentAce.Purpose, IsInherited = true, Rights = parentAce.Rights
			});

			return result;
		}

		#endregion

	}
}
