#region Using Directives

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.scanner;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This <see cref="IChildAcesCalculator"/> inherits non-basic generic ACEs from the parent where the generic flags are skipped.
	/// </summary>
	public sealed class GenericRightNoCreatorOwnerChildAcesCalculator : ChildAcesCalculator
	{

		#region Private Fields

		private readonly int genericAccessRight;
		private readonly string standardAccessRight;

		#endregion

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of the <see cref="GenericRightNoCreatorOwnerChildAcesCalculator"/> class.
		/// </summary>
		/// <param name="genericAccessRight">The generic access mask to recognize ACEs to skip for calculation.</param>
		/// <param name="standardAccessRight">The standard generic read right to calculate.</param>
		public GenericRightNoCreatorOwnerChildAcesCalculator(int genericAccessRight, int standardAccessRight)
		{
			// Only the four generic bits are kept, so IsResponsible compares just the generic part
			// of the mask.
			this.genericAccessRight = (int) (genericAccessRight & 0xF0000000L);
			// Bit 0x100000 is cleared from the standard right. The result is stored as a decimal
			// string because masks are kept as text.
			this.standardAccessRight = (standardAccessRight & ~0x100000).ToString();
		}

		public override bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			// If AccessMask is null, the mask is parsed from Rights. Both must hold an unsigned
			// decimal number, otherwise Parse throws.
			int accessMask = (int)uint.Parse(parentAce.AccessMask ?? parentAce.Rights);
			return !AccountReferenceComparer.Equals(CreatorOwnerAccountReference, parentAce.AccountReference)
				   && (int) (accessMask & 0xF0000000L) == genericAccessRight
				   && parentAce.HierarchyFlags.ToSimpleHierarchyFlags() != 1;
		}

		public override ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			byte hFlags = parentAce.HierarchyFlags.ToSimpleHierarchyFlags();
			var result = new ChildAcesCalculationResultData();
			switch (hFlags)
			{
				case 4:
				case 5:
					// Hierarchy flags 4 and 5 give one child ACE with flags 4 and the parent's
					// rights.
					result.ChildAces.Add(new AccessControlListEntryData
					{
						AccessMask = parentAce.AccessMask, AccessType = parentAce.AccessType,
						AccountReference = parentAce.AccountReference, ExtendedProperties = parentAce.ExtendedProperties,
						HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 4), Purpose = parentAce.Purpose,
						IsInherited = true, Rights = parentAce.Rights
					});
					break;
				case 2:
				case 6:
				case 7:
					// Flags 2, 6 and 7 give two ACEs: an inheritable copy that keeps the parent's
					// container and object flags, plus the standard right applied to this object only.
					result.ChildAces.AddRange(new []
					{
						// CI version
						new AccessControlListEntryData
						{
							AccessMask = parentAce.AccessMask, AccessType = parentAce.AccessType,
							AccountReference = parentAce.AccountReference,
							ExtendedProperties = parentAce.ExtendedProperties,
							HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) (hFlags & 6)), Purpose = parentAce.Purpose,
							IsInherited = true, Rights = parentAce.Rights
						},
						// Standard read version
						new AccessControlListEntryData
						{
							AccessMask = standardAccessRight,
							AccessType = parentAce.AccessType,
							AccountReference = parentAce.AccountReference,
							ExtendedProperties = parentAce.ExtendedProperties,
							HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 1), // only this object
							Purpose = parentAce.Purpose, IsInherited = true,
							Rights = standardAccessRight
						}
					});
					break;
				case 3:
					// Flags 3 give the same pair of ACEs, but the inheritable copy is reduced to
					// flags 2.
					result.ChildAces.AddRange(new []
					{
						// CI version
						new AccessControlListEntryData
						{
							AccessMask = parentAce.AccessMask, AccessType = parentAce.AccessType,
							AccountReference = parentAce.AccountReference,
							ExtendedProperties = parentAce.ExtendedProperties,
							HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 2), Purpose = parentAce.Purpose,
							IsInherited = true, Rights = parentAce.Rights
						},
						// Standard read version
						new AccessControlListEntryData
						{
							AccessMask = standardAccessRight,
							AccessType = parentAce.AccessType,
							AccountReference = parentAce.AccountReference,
							ExtendedProperties = parentAce.ExtendedProperties,
							HierarchyFlags = HierarchyFlagsExtension.ToHierarchyFlags((byte) 1),
							Purpose = parentAce.Purpose, IsInherited = true,
							Rights = standardAccessRight
						}
					});
					break;
			}

			return result;
		}

		#endregion
	}
}
