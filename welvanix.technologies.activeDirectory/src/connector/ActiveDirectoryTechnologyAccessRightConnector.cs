/*
 * Maps Active Directory access control entries to access right categories and compares or nests
 * them by their numeric rights. CalculateCategory runs an ordered list of matchers over an entry.
 * On its first call it also fills five case-insensitive name caches from technology storage. It
 * then rewrites the entry's Type and Scope extended properties by looking up the entry's
 * inheritance and object guids in those caches. CompareAccessRights and IsAccessRightEnclosed work
 * only on the entries passed in and never read the caches. A guid that cannot be resolved is kept
 * as its raw value, and warnings about it stop after a shared limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.technology;

namespace welvanix.technologies.activeDirectory.connector;

public sealed class ActiveDirectoryTechnologyAccessRightConnector : Service, ITechnologyAccessRightConnector
{
	/// <summary>
	/// Keys that calculateExtendedProperties writes into every entry's ExtendedProperties; they are
	/// public so callers can read the resolved Type and Scope back.
	/// </summary>
	public const string TypeKeyName = "Type";
	public const string ScopeKeyName = "Scope";
	/// <summary>
	/// Values equal to this constant are handled like null or empty ones: they are not looked up
	/// and leave Type or Scope untouched.
	/// </summary>
	private const string NoGuid = "00000000-0000-0000-0000-000000000000";
	/// <summary>
	/// Name caches filled by loadCaches, each keyed by a configuration ValueId; keys compare
	/// case-insensitively, so an id stored in different letter case still matches.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> objectClasses = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, string> properties = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, string> extendedRights = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, string> propertySets = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, string> validatedRights = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Ordered matchers tried by CalculateCategory; each returns its category's Id when the entry's
	/// Rights string matches exactly and the category key exists, else 0. The first non-zero result
	/// wins, so order matters. The readOnly matcher also requires HierarchyFlags 11. The last
	/// matcher checks no rights, so any entry that no earlier matcher claims falls to
	/// common.special when that key is present.
	/// </summary>
	private readonly Func<Dictionary<string, AccessRightCategoryData>, AccessControlListEntryData, int>[] converters = new Func<Dictionary<string, AccessRightCategoryData>, AccessControlListEntryData, int>[]
																														{
																															(categories, ace) => ace.Rights.Equals("983551")                                    &&
																																				categories.TryGetValue("common.fullControl", out var category) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("131092") && ace.HierarchyFlags == 11 &&
																																				categories.TryGetValue("common.readOnly", out var category) ? category.Id    : 0,
																															(categories, ace) => ace.Rights.Equals("40")                         &&
																																				categories.TryGetValue("common.writeOnly", out var category) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("48")                                      &&
																																				categories.TryGetValue
																																				(
																																					 "activeDirectory.readWriteProperty",
																																					 out var category
																																				) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("304")                                             &&
																																				categories.TryGetValue
																																				(
																																					 "activeDirectory.readWritePropertyExtended",
																																					 out var category
																																				) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("3") &&
																																				categories.TryGetValue
																																				(
																																					 "activeDirectory.createDeleteChildElements",
																																					 out var category
																																				) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("7") &&
																																				categories.TryGetValue
																																				(
																																					 "activeDirectory.createDeleteListChildElements",
																																					 out var category
																																				) ? category.Id : 0,
																															(categories, ace) => ace.Rights.Equals("131088") &&
																																				categories.TryGetValue
																																				(
																																					 "activeDirectory.readControlAndProperty",
																																					 out var category
																																				) ? category.Id : 0,
																															(categories, ace) => categories.TryGetValue("common.special", out var category)
																																					 ? category.Id
																																					 : 0,
																														};

	/// <summary>
	/// Injected at Load run level; every use goes through ?. so logging is skipped while it is
	/// null.
	/// </summary>
	[InjectedService(RunLevel.Load)] private ILogger logService;

	/// <summary>
	/// Fetched from the ServiceManager inside loadCaches, not injected, so it stays null until the
	/// first CalculateCategory call.
	/// </summary>
	private ITechnologyStorage technologyStorage;

	/// <summary>
	/// Set after the first load attempt whether or not data was found, so a load is never retried.
	/// </summary>
	private bool cachesLoaded;
	/// <summary>
	/// True when storage returned no configuration values; it silences the missing-mapping
	/// warnings, since every lookup would then fail.
	/// </summary>
	private bool loadCacheError;
	/// <summary>
	/// Count of warnings logged so far for unresolved guids, shared by both guid kinds and all
	/// calls; warnings stop once it reaches ErrorMessageLimit.
	/// </summary>
	private int missingGuidMapping;

	private const int ErrorMessageLimit = 25;

	/// <summary>
	/// Orders two entries by their Rights parsed as long, giving a negative, zero or positive
	/// result; for example 983551 against 48 is positive. If either value fails to parse, the
	/// entries count as equal.
	/// </summary>
	public int CompareAccessRights(AccessControlListEntryData ace1,
								   AccessControlListEntryData ace2)
	{
		// higher access rights are compared to lower ones
		// 983551 - Full Control means all other bits of access rights are included.

		if (long.TryParse(ace1.Rights, out long rights1) == false ||
			long.TryParse(ace2.Rights, out long rights2) == false)
		{
			return 0;
		}

		return rights1.CompareTo(rights2);
	}

	/// <summary>
	/// True only when superAce covers enclosedAce: its simplified hierarchy flags include all of
	/// the enclosed flags, access type, purpose and extended properties match, and every set bit of
	/// the enclosed rights is also set in the super rights.
	/// </summary>
	public bool IsAccessRightEnclosed(AccessControlListEntryData superAce,
									  AccessControlListEntryData enclosedAce)
	{
		var superAceFlags    = superAce.HierarchyFlags.ToSimpleHierarchyFlags();
		var enclosedAceFlags = enclosedAce.HierarchyFlags.ToSimpleHierarchyFlags();

		// Comparing counts through ?. makes a null dictionary differ from an empty one, because a
		// null count never equals 0; two nulls pass this check.
		if ((superAceFlags & enclosedAceFlags) != enclosedAceFlags ||
			superAce.AccessType                != enclosedAce.AccessType ||
			superAce.Purpose                   != enclosedAce.Purpose ||
			superAce.ExtendedProperties?.Count != enclosedAce.ExtendedProperties?.Count)
		{
			return false;
		}

		if (superAce.ExtendedProperties != null && enclosedAce.ExtendedProperties != null)
		{
			// Pairs are joined as key=value in enumeration order, so both dictionaries must yield
			// the same pairs in the same order to compare equal.
			var superAceExtendedProperties = string.Join
			(
				";",
				superAce.ExtendedProperties.Select(kvp => kvp.Key + "=" + kvp.Value)
			);

			var enclosedAceExtendedProperties = string.Join
			(
				";",
				enclosedAce.ExtendedProperties.Select(kvp => kvp.Key + "=" + kvp.Value)
			);

			if (superAceExtendedProperties.Equals(enclosedAceExtendedProperties, StringComparison.Ordinal) == false)
			{
				return false;
			}
		}

		// all super bits are set to 1 && all enclosed bits are set to 1 -> super bits AND enclosed is enclosed bits
		// A AND B = B if set bits of B are included by set bits of A
		if (int.TryParse(superAce.Rights, out int superAceRights)    &&
			int.TryParse(enclosedAce.Rights, out int enclosedAceRights) &&
			(superAceRights & enclosedAceRights)                        == enclosedAceRights)
		{
			// For example super 7 and enclosed 3: 7 & 3 = 3, so the enclosed rights are covered.
			return true;
		}

		// Also reached when either Rights value does not parse as int; for example super 40 and
		// enclosed 48 give 40 & 48 = 32, not 48.
		return false;
	}

	/// <summary>
	/// Returns the Id of the first matching category, or 0 when none matches. As a side effect it
	/// rewrites the entry's Type and Scope extended properties.
	/// </summary>
	public int CalculateCategory(Dictionary<string, AccessRightCategoryData> categories,
								 AccessControlListEntryData                  ace)
	{
		int result = 0;

		foreach (var converter in this.converters)
		{
			// A result of 0 means no match, so the loop goes on; for Rights "48" the first three
			// matchers fail and the fourth returns the readWriteProperty Id if that key exists.
			result = converter(categories, ace);

			if (result != 0)
			{
				break;
			}
		}

		// Caches are loaded lazily here, before calculateExtendedProperties, because its lookups
		// read them.
		if (this.cachesLoaded == false)
		{
			this.loadCaches();
			this.cachesLoaded = true;
		}

		this.calculateExtendedProperties(ace);

		return result;
	}

	public string GetCategoryRights(AccessRightCategoryData accessRightCategory)
	{
		return null;
	}

	/// <summary>
	/// Resets Type and Scope, then fills them from InheritanceObjectType and ObjectType. A known
	/// inheritance class goes to Scope. An ObjectType that is an object class goes to Type when
	/// Scope already holds the inheritance value, else to Scope. One found as a property, property
	/// set, validated right or extended right, checked in that order, goes to Type. Unknown values
	/// are copied as they stand and logged.
	/// </summary>
	private void calculateExtendedProperties(AccessControlListEntryData ace)
	{
		if (ace.ExtendedProperties != null)
		{
			// Cleared first so values left by an earlier call do not survive when a guid is
			// absent.
			ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName]  = string.Empty;
			ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.ScopeKeyName] = string.Empty;

			bool inheritanceObjectHandled = false;

			if (ace.ExtendedProperties.ContainsKey("InheritanceObjectType") &&
				string.IsNullOrEmpty(ace.ExtendedProperties["InheritanceObjectType"]) == false &&
				ace.ExtendedProperties["InheritanceObjectType"].Equals(NoGuid) == false)
			{
				if (this.objectClasses.TryGetValue(ace.ExtendedProperties["InheritanceObjectType"], out string name))
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.ScopeKeyName] = name;
				}
				else
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.ScopeKeyName] =
						ace.ExtendedProperties["InheritanceObjectType"];

					// Warns only while loading succeeded and fewer than ErrorMessageLimit warnings
					// have been logged.
					if (this.loadCacheError == false && this.missingGuidMapping < ActiveDirectoryTechnologyAccessRightConnector.ErrorMessageLimit)
					{
						logService?.Warning
							   (
								this.GetType().Name, "inherited guid not found: " + ace.ExtendedProperties["InheritanceObjectType"]
							   );

						this.missingGuidMapping++;
					}
				}

				// Marks that Scope now holds the inheritance value, so an object class ObjectType
				// is written to Type instead of overwriting Scope.
				inheritanceObjectHandled = true;
			}

			if (ace.ExtendedProperties.ContainsKey("ObjectType") &&
				string.IsNullOrEmpty(ace.ExtendedProperties["ObjectType"]) == false &&
				ace.ExtendedProperties["ObjectType"].Equals(NoGuid)     == false)
			{
				if (this.objectClasses.TryGetValue(ace.ExtendedProperties["ObjectType"], out string name))
				{
					if (inheritanceObjectHandled)
					{
						ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = name;
					}
					else
					{
						ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.ScopeKeyName] = name;
					}
				}
				else if (this.properties.TryGetValue(ace.ExtendedProperties["ObjectType"], out name))
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = name;
				}
				else if (this.propertySets.TryGetValue(ace.ExtendedProperties["ObjectType"], out name))
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = name;
				}
				else if (this.validatedRights.TryGetValue(ace.ExtendedProperties["ObjectType"], out name))
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = name;
				}
				else if (this.extendedRights.TryGetValue(ace.ExtendedProperties["ObjectType"], out name))
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = name;
				}
				else
				{
					ace.ExtendedProperties[ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName] = ace.ExtendedProperties["ObjectType"];

					if (this.loadCacheError == false && this.missingGuidMapping < ActiveDirectoryTechnologyAccessRightConnector.ErrorMessageLimit)
					{
						logService?.Warning
							   (
								this.GetType().Name, "object guid not found: " + ace.ExtendedProperties["ObjectType"]
							   );

						this.missingGuidMapping++;
					}
				}
			}
		}
		else
		{
			// With no existing properties there is nothing to resolve, so only the two keys are
			// created with empty values.
			ace.ExtendedProperties = new Dictionary<string, string>
									 {
										 {
											 ActiveDirectoryTechnologyAccessRightConnector.ScopeKeyName, string.Empty
										 },
										 {
											 ActiveDirectoryTechnologyAccessRightConnector.TypeKeyName, string.Empty
										 },
									 };
		}
	}

	/// <summary>
	/// Reads configuration values from technology storage and sorts each into the cache for its
	/// ScopeId; a repeated ValueId in the same scope overwrites the earlier value. Unknown scope
	/// ids are reported together in one error, and any cache still empty afterwards is named in a
	/// second error.
	/// </summary>
	private void loadCaches()
	{
		this.technologyStorage = this.ServiceManager.GetFeature<ITechnologyStorage>();

		var configurationValues = this.technologyStorage.GetTechnologyConfigurationValues(1);

		if (configurationValues != null && configurationValues.Length > 0)
		{
			var unknownConfigurationScopeIds = new List<int>();

			foreach (var configurationValue in configurationValues)
			{
				switch (configurationValue.ScopeId)
				{
					case (int)ActiveDirectoryConfigurationScopeIds.PropertyNames:
						this.properties[configurationValue.ValueId] = configurationValue.Value;

						break;

					case (int)ActiveDirectoryConfigurationScopeIds.ObjectClassNames:
						this.objectClasses[configurationValue.ValueId] = configurationValue.Value;

						break;

					case (int)ActiveDirectoryConfigurationScopeIds.ExtendedRightNames:
						this.extendedRights[configurationValue.ValueId] = configurationValue.Value;

						break;

					case (int)ActiveDirectoryConfigurationScopeIds.PropertySetNames:
						this.propertySets[configurationValue.ValueId] = configurationValue.Value;

						break;

					case (int)ActiveDirectoryConfigurationScopeIds.ValidatedRightNames:
						this.validatedRights[configurationValue.ValueId] = configurationValue.Value;

						break;

					default:
						unknownConfigurationScopeIds.Add(configurationValue.ScopeId);

						break;
				}
			}

			if (unknownConfigurationScopeIds.Count > 0)
			{
				logService?.Error
					   (
						this.GetType().Name,
						$"unexpected {typeof(ActiveDirectoryConfigurationScopeIds)} "                        +
						string.Join(", ", unknownConfigurationScopeIds)
					   );
			}

			var reportEmptyCaches = new List<string>();

			if (this.properties.Count == 0)
			{
				reportEmptyCaches.Add("properties");
			}

			if (this.objectClasses.Count == 0)
			{
				reportEmptyCaches.Add("object classes");
			}

			if (this.extendedRights.Count == 0)
			{
				reportEmptyCaches.Add("extended rights");
			}

			if (this.propertySets.Count == 0)
			{
				reportEmptyCaches.Add("property sets");
			}

			if (this.validatedRights.Count == 0)
			{
				reportEmptyCaches.Add("validated rights");
			}

			if (reportEmptyCaches.Count > 0)
			{
				logService?.Error
					   (
						this.GetType().Name, "No AD " + string.Join(", ", reportEmptyCaches) + " found in data base"
					   );
			}
		}
		else
		{
			this.loadCacheError = true;

			logService?.Error(this.GetType().Name, $"No {typeof(TechnologyConfigurationValueData)} for AD found in data base");
		}
	}
}
