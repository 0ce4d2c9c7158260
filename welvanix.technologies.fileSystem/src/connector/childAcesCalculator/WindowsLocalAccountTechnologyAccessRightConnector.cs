/*
 * Access right helpers for WindowsLocalAccount ACEs, where Rights strings map to categories named
 * with the "windowsServer." prefix. CalculateCategory and GetCategoryRights convert between the
 * two forms. Rights are compared as text, and no right is treated as enclosing another.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using welvanix.core.framework.data.io;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces.connector;

#endregion

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{

	/// <summary>
	/// This <see cref="ITechnologyAccessRightConnector"/> implements methods specific for file systems.
	/// </summary>
	public sealed class WindowsLocalAccountTechnologyAccessRightConnector : ITechnologyAccessRightConnector
	{

		#region Private Fields

		private const string CategoryNamePrefix = "windowsServer.";

		#endregion

		#region Public Methods

		public int CompareAccessRights(AccessControlListEntryData ace1, AccessControlListEntryData ace2)
		{
			return string.Compare(ace1.Rights, ace2.Rights, StringComparison.OrdinalIgnoreCase);
		}

		public bool IsAccessRightEnclosed(AccessControlListEntryData superAce, AccessControlListEntryData enclosedAce)
		{
			return false;
		}

		public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories, AccessControlListEntryData ace)
		{
			// The first two characters of Rights are replaced by the prefix, so "SeXyz" looks for
			// category "windowsServer.Xyz", ignoring case. 0 is returned when no category matches.
			foreach (AccessRightCategoryData category in categories.Values)
				if (category.Name.Equals(CategoryNamePrefix + ace.Rights.Substring(2), StringComparison.OrdinalIgnoreCase))
					return category.Id;
			return 0;
		}

		public string GetCategoryRights(AccessRightCategoryData accessRightCategory)
		{
			if (!accessRightCategory.Name.StartsWith(CategoryNamePrefix, StringComparison.Ordinal))
				return null;
			// The inverse of CalculateCategory: index 14 is the first character after the
			// 14-character prefix, so "windowsServer.xyz" gives "SeXyz". The prefix check here is
			// case-sensitive.
			return "Se" + char.ToUpper(accessRightCategory.Name[CategoryNamePrefix.Length]) + accessRightCategory.Name.Substring(15);
		}

		#endregion
	}
}
