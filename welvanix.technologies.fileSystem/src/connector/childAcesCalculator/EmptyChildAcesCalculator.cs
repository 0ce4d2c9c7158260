/*
 * A fallback calculator that accepts every parent ACE and contributes nothing: IsResponsible
 * always returns true, and CalculateChildAces returns a result with no child ACEs and no skip
 * predicates.
 */
using welvanix.core.framework.data.io;

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{
	public sealed class EmptyChildAcesCalculator : ChildAcesCalculator
	{
		#region Public Methodes

		public override bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			return true;
		}

		public override ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType)
		{
			return new ChildAcesCalculationResultData();
		}

		#endregion
	}
}
