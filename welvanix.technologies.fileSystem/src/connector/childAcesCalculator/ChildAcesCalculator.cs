#region Using Directives

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.scanner;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This abstract class implements common functions of the <see cref="IChildAcesCalculator"/> interface.
	/// </summary>
	public abstract class ChildAcesCalculator : IChildAcesCalculator
	{

		#region Protected Properties

		/// <summary>
		/// Gets a <see cref="AccountReferenceData"/> instance of creator owner account.
		/// </summary>
		/// <value>
		/// A <see cref="AccountReferenceData"/> instance of creator owner account.
		/// </value>
		protected static readonly AccountReferenceData CreatorOwnerAccountReference = "S-1-3-0".ToAccountReference(1);

		/// <summary>
		/// Gets a <see cref="AccountReferenceEqualityComparer"/> instance for account comparisons.
		/// </summary>
		/// <value>
		/// A <see cref="AccountReferenceEqualityComparer"/> instance for account comparisons.
		/// </value>
		protected static readonly AccountReferenceEqualityComparer AccountReferenceComparer = new AccountReferenceEqualityComparer();

		#endregion

		#region Public Methodes

		/// <summary>
		/// Determines whether the <see cref="AccessControlListEntryData"/> instance is responsible for the parent object and object type.
		/// This function does not need to evaluate the access right (e.g. full control) of the ACE, since it is pre-calculated in the parameter.
		/// It MAY evaluate the right mask precence and compare explicit rights.
		/// </summary>
		/// <param name="parentAce">The parent <see cref="AccessControlListEntryData"/> instance to evaluate whether the calculator is responsible.</param>
		/// <param name="parentAceAccessRight">The access right mask of the <paramref name="parentAce"/> parameter.</param>
		/// <param name="childObjectType">The type of the child object which should inherit ACEs from <paramref name="parentAce"/> by using <see cref="CalculateChildAces"/>.</param>
		/// <returns><code>true</code>, if [is responsible for calculation] [the specified parent ACE]; otherwise, <code>false</code>.</returns>
		public abstract bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType);

		/// <summary>
		/// Calculates all <see cref="AccessControlListEntryData"/> instances, which shall be added to the child ACL.
		/// The childACL parameter must be filled with the ACEs determined by technology scanning.
		/// The returned list should contain all ACEs of the childACL.
		/// All other inherited ACEs from parent ACL should be stripped away for IFSO bit generation.
		/// This function is only called if <see cref="IsResponsible"/> returns <code>true</code>.
		/// </summary>
		/// <param name="parentAcl">The parent ACL.</param>
		/// <param name="childAcl">The inital child ACL.</param>
		/// <param name="parentAce">The parent ACE.</param>
		/// <param name="parentAceAccessRight">The access right mask of the <paramref name="parentAce"/> parameter.</param>
		/// <param name="childObjectType">The type of the child object which should inherit ACEs from <paramref name="parentAce"/>.</param>
		/// <returns>A <see cref="ChildAcesCalculationResultData"/> instance containing all changes for <code>childAcl</code> argument.</returns>
		public abstract ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType);

		#endregion
	}
}
