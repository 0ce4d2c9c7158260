#region Using Directives

using System;
using System.Collections.Generic;
using welvanix.core.framework.data.io;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This class holds all return value regarding for <see cref="IChildAcesCalculator"/> implementations.
	/// </summary>
	public sealed class ChildAcesCalculationResultData
	{
		/// <summary>
		/// Gets a list of <see cref="AccessControlListEntryData"/> to add to the child.
		/// </summary>
		/// <value>
		/// List of <see cref="AccessControlListEntryData"/> to add to the child.
		/// </value>
		public List<AccessControlListEntryData> ChildAces { get; } = new List<AccessControlListEntryData>();

		/// <summary>
		/// Gets a list of <see cref="Predicate{T}"/> on <see cref="AccessControlListEntryData"/> to determine whether a child ACE shall be removed.
		/// </summary>
		/// <value>
		/// List of <see cref="Predicate{T}"/> on <see cref="AccessControlListEntryData"/> to determine whether a child ACE shall be removed.
		/// </value>
		public List<Predicate<AccessControlListEntryData>> SkipChildAcePredicates { get; } = new List<Predicate<AccessControlListEntryData>>();
	}
}
