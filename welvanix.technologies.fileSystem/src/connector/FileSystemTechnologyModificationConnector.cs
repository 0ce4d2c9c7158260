using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using welvanix.core.framework.constants.security;
using welvanix.technologies.core.constants;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.data.security;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.exceptions;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services;

namespace welvanix.technologies.fileSystem.connector
{
	/// <summary>
	/// Represents the file system technology modification connector.
	/// </summary>
	public class FileSystemTechnologyModificationConnector : ITechnologyModificationConnector
	{
		/// <summary>
		/// Resolved lazily from the service manager on the first call to any method that calls
		/// initializeMembers, and kept for the life of this instance.
		/// </summary>
		private IFileSystem fileSystem;
		/// <summary>
		/// Maps Win32 native error codes to result codes. Any code not listed here maps to
		/// int.MaxValue in ResultCodeMapper.
		/// </summary>
		private readonly Dictionary<int, int> win32ErrorToResultCodes = new Dictionary<int, int>
		{
			{3,3}, // Path not found
			{5,2} // Access is denied
		};
		private readonly AccountReferenceEqualityComparer accountReferenceEqualityComparer = new AccountReferenceEqualityComparer();

		/// <summary>
		/// Gets a value indicating whether the modification requires impersonation.
		/// </summary>
		public virtual bool RequireImpersonation => true;

		/// <summary>
		/// Gets the login type used for impersonation.
		/// </summary>
		public int ImpersonationLoginType => 2;
		
		/// <summary>
		/// Gets the supported modify action ids for this technology modification connector.
		/// </summary>
		public virtual int[] SupportedModifyActionIds { get; } = new int[] { 40, 52, 53 };

		/// <summary>
		/// Retrieves the technology specific native error code and maps it to a result code.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modifyAction">The modify action to map the result code for.</param>
		/// <param name="exception">The exception of the last modify process.</param>
		/// <returns>The mapped result code.</returns>
		public int ResultCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
		{
			initializeMembers(serviceManager);

			if (exception is Win32Exception exc
				&& win32ErrorToResultCodes.TryGetValue(exc.NativeErrorCode, out var resultCode))
				return resultCode;

			// Result code is unknown
			return int.MaxValue;
		}

		/// <summary>
		/// Gets the technology specific native error code.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modifyAction">The modify action to gets the native error code for.</param>
		/// <param name="exception">The exception of the last modify process.</param>
		/// <returns>The technology specific native error code.</returns>
		public int NativeErrorCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
		{
			initializeMembers(serviceManager);

			return exception is Win32Exception exc ? exc.NativeErrorCode : exception.HResult;
		}

		/// <summary>
		/// Gets the technology specific native error message.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modifyAction">The modify action to gets the native error message for.</param>
		/// <param name="exception">The exception of the last modify process.</param>
		/// <returns>The technology specific native error message.</returns>
		public string NativeErrorMessageMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
		{
			initializeMembers(serviceManager);

			return exception.Message;
		}

		/// <summary>
		/// Compares two modify actions.
		/// </summary>
		/// <param name="x">The first modify action.</param>
		/// <param name="y">The second modify action.</param>
		/// <returns>Returns &lt;0 when first modify action is smaller,
		/// returns 0 when both modify actions are equal and returns &gt;0 when second modify action is smaller.</returns>
		public int CompareModifyActions(ModifyActionData x, ModifyActionData y)
		{
			// Depth is the number of backslashes after forcing a trailing one, so "\\srv\share"
			// and "\\srv\share\" both count 4. Sorting by this puts parents before their
			// subfolders.
			var xLength = (x.ChangedObjectUri.EndsWith(@"\", StringComparison.Ordinal) ? x.ChangedObjectUri : x.ChangedObjectUri + @"\").Count(f => f == '\\');
			var yLength = (y.ChangedObjectUri.EndsWith(@"\", StringComparison.Ordinal) ? y.ChangedObjectUri : y.ChangedObjectUri + @"\").Count(f => f == '\\');

			// Only depth is compared, so two different paths at the same depth compare as equal
			// and their relative order is left to the caller's sort.
			return xLength.CompareTo(yLength);
		}

		/// <summary>
		/// Summarize the modify actions that are bundled as a single modify action during the modification process.
		/// </summary>
		/// <param name="uriModifyActions">The modify actions to summarize.</param>
		/// <param name="removedModifyActionIds">The modify action ids that are removed.</param>
		/// <returns>The summarized modify actions bundled as single modify action.</returns>
		/// <exception cref="Exception">Multiple Owner Change for the same directory with different owner</exception>
		public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions, ref HashSet<Guid> removedModifyActionIds)
		{
			// Materialized once because the sequence is scanned again for every element to find
			// its duplicates.
			var uriModifyActionArray = uriModifyActions.ToArray();
			var summarizedModifyActions = new List<ModifyActionData>();

			foreach (var modifyActionData in uriModifyActionArray)
			{
				var explanations = new List<LanguageStringData>();

				// Actions already folded into a merge are in removedModifyActionIds, so every
				// later member of the same group is skipped and each group is merged only once.
				if (modifyActionData.TechnologyId == (int)TechnologyIds.FileSystem
					&& !removedModifyActionIds.Contains(modifyActionData.ModifyActionId))
				{
					// A duplicate must match the URI, the action and the entry point. The URI
					// comparison is ordinal and case-sensitive, so paths that differ only in case
					// are not merged.
					var sameUriModifyActions = uriModifyActionArray.Where(uri => uri.ChangedObjectUri.Equals(modifyActionData.ChangedObjectUri)
						&& uri.ActionId == modifyActionData.ActionId
						&& uri.SystemEntryPointId == modifyActionData.SystemEntryPointId)
						.ToArray();

					// Only groups of two or more are summarized. A lone action is not returned
					// here and is not added to removedModifyActionIds.
					if (sameUriModifyActions.Length <= 1)//sameUriModifyActions will have at min 1 item
						continue;

					// The merged action gets a fresh id. The ids it replaces are recorded in
					// SourceModifyActionIds.
					var mergedModifyAction = new ModifyActionData
					{
						AnalysisId = modifyActionData.AnalysisId,
						ChangedObjectUri = modifyActionData.ChangedObjectUri,
						ClaimId = modifyActionData.ClaimId,
						TechnologyId = modifyActionData.TechnologyId,
						ActionId = modifyActionData.ActionId,
						ModifyActionId = Guid.NewGuid(),
						SystemEntryPointId = modifyActionData.SystemEntryPointId,
						SourceAnalyzer = modifyActionData.SourceAnalyzer
					};
					var mergedModifyActionParameters = new List<ModifyActionParameterData>();
					var mergedModifyActionRequirements = new Dictionary<Guid, Guid>();
					var mergedModifyActionIds = new List<Guid>();

					foreach (var sameUriModifyAction in sameUriModifyActions)
					{
						if (sameUriModifyAction.ActionParameters != null
							&& sameUriModifyAction.ActionParameters.Length > 0)
						{
							// The first action that has parameters is copied as a whole. Later
							// actions are merged into it one parameter at a time.
							if (mergedModifyActionParameters.Count == 0)
							{
								mergedModifyActionParameters.AddRange(sameUriModifyAction.ActionParameters);
							}
							else
							{
								foreach (var actionDataActionParameter in sameUriModifyAction.ActionParameters)
								{
									switch (actionDataActionParameter.Name)
									{
										case "AclRemoveAces":
										case "AclAddAces":
										case "AclRequiredAces":
											// If an ACE list of this name already exists, the new
											// ACEs are merged into it with JArray.Merge. Otherwise
											// the parameter is added as it stands.
											var enumerableParameters = mergedModifyActionParameters.FirstOrDefault(action => action.Name == actionDataActionParameter.Name)
												?.Value as IEnumerable;
											var existingJArrayAces = enumerableParameters != null ? ArrayExtension.ToJArray(enumerableParameters) : null;
											if (existingJArrayAces != null)
											{
												var jArrayAces1 =
													actionDataActionParameter.Value as IEnumerable;
												var jArrayAces = jArrayAces1 != null ? ArrayExtension.ToJArray(jArrayAces1) : null;

												existingJArrayAces.Merge(jArrayAces);

												// The merged JArray replaces the stored value, so
												// the parameter's value type changes from its
												// original enumerable to a JArray.
												mergedModifyActionParameters.First(action => action.Name == actionDataActionParameter.Name).Value =
													existingJArrayAces;
											}
											else
											{
												mergedModifyActionParameters.Add(actionDataActionParameter);
											}

											break;
										// Owner changes for one folder must all name the same
										// desired owner at index 1, or the whole summarization
										// fails with an exception.
										case "AclChangeOwner":
											var enumerable =
												mergedModifyActionParameters.FirstOrDefault(action => action.Name == actionDataActionParameter.Name)
													?.Value as IEnumerable;
											var ownerParameters = enumerable != null ? ArrayExtension.ToJArray(enumerable) : null;

											var enumerable1 = actionDataActionParameter.Value as IEnumerable;
											var currentParameter = enumerable1 != null ? ArrayExtension.ToJArray(enumerable1) : null;

											if (ownerParameters != null)
											{
												// Index 1 is the desired owner, and index 0 is the
												// expected current owner, which is not compared
												// here.
												var existingOwnerReference = (AccountReferenceData)ownerParameters[1].ToObject(typeof(AccountReferenceData));
												var currentOwnerReference = (AccountReferenceData)currentParameter[1].ToObject(typeof(AccountReferenceData));

												if (!accountReferenceEqualityComparer.Equals(existingOwnerReference,
													currentOwnerReference))
												{
													throw new Exception("Multiple Owner Change for the same directory with different owner");
												}
											}

											// The parameter is added even when an owner change
											// already exists, so the merged action can hold the
											// same owner parameter more than once.
											mergedModifyActionParameters.Add(actionDataActionParameter);
											break;
										default:
											mergedModifyActionParameters.Add(actionDataActionParameter);
											break;
									}
								}
							}
						}

						if (sameUriModifyAction.RequiredModifyActions != null
							&& sameUriModifyAction.RequiredModifyActions.Count > 0)
						{
							foreach (var modifyActionRequirement in sameUriModifyAction.RequiredModifyActions)
							{
								// Requirements are keyed by Guid. A later action with the same key
								// overwrites the earlier value.
								mergedModifyActionRequirements[modifyActionRequirement.Key] = modifyActionRequirement.Value;
							}
						}

						mergedModifyActionIds.Add(sameUriModifyAction.ModifyActionId);
						if (sameUriModifyAction?.Explanations?.Length > 0)
						{
							explanations.AddRange(sameUriModifyAction.Explanations);
						}
						
						// Adding to the caller's set is what stops the outer loop from merging
						// this group again. The caller also sees which original actions were
						// replaced.
						removedModifyActionIds.Add(sameUriModifyAction.ModifyActionId);
					}

					mergedModifyAction.ActionParameters = mergedModifyActionParameters.ToArray();
					mergedModifyAction.RequiredModifyActions = mergedModifyActionRequirements;
					mergedModifyAction.SourceModifyActionIds = mergedModifyActionIds.ToArray();
					mergedModifyAction.Explanations = explanations.ToArray();

					summarizedModifyActions.Add(mergedModifyAction);
				}
			}

			// Only merged actions are returned. Single actions are not included, and the caller is
			// expected to keep them.
			return summarizedModifyActions.ToArray();
		}

		/// <summary>
		/// Determines if two modify actions are independent of each other.
		/// </summary>
		/// <param name="modifyAction1">The first modify action, targeting a collaboration technology.</param>
		/// <param name="modifyAction2">The second modify action, targeting a collaboration technology.</param>
		/// <returns>Boolean flag that indicates if provided modify actions are independent of each other.</returns>
		public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2)
		{
			// Actions on different technologies are always independent. On the same technology,
			// they are dependent when either URI lies under the other. The check is
			// case-insensitive, and the appended backslash keeps "\a\b" from matching "\a\bc". Two
			// identical URIs are not caught by this prefix test.
			return modifyAction1.TechnologyId != modifyAction2.TechnologyId
				|| (!modifyAction1.ChangedObjectUri.StartsWith(
					modifyAction2.ChangedObjectUri.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase)
				&& !modifyAction2.ChangedObjectUri.StartsWith(
					modifyAction1.ChangedObjectUri.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Create an object.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="parentObjectUri">The object uri of the object to create the object in.</param>
		/// <param name="objectName">The name of the object to create.</param>
		/// <param name="objectType">The type of the object to create.</param>
		/// <param name="properties">The properties, (<see cref="PropertyValueType" />) to set while creating the object.</param>
		/// <param name="inheritAcl">ACL inheritance of the container.</param>
		/// <returns>The modify results.</returns>
		/// <exception cref="NotSupportedException"></exception>
		public ModifyResultData[] CreateObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string parentObjectUri, string objectName, int objectType, PropertyData[] properties, bool inheritAcl)
		{
			initializeMembers(serviceManager);

			var newUri = Path.Combine(parentObjectUri, objectName);
			switch (objectType)
			{
				// Both object type values create a directory. Any other type is rejected.
				case 1073741824:
				case 1073741856:
					fileSystem.CreateDirectory(newUri, inheritAcl);

					return new[]
					{
						new ModifyResultData
						{
							// The directory is created before the result is built, so a failure in
							// CreateDirectory propagates as an exception and no result is
							// returned.
							ModificationId = modificationId,
							ObjectUri = newUri,
							ClaimId = modifyAction.ClaimId,
							ModifyActionId = modifyAction.ModifyActionId,
							TechnologyId = (int)TechnologyIds.FileSystem,
							IsFinished = true, // This flag is set since in directory modifyAction is not executed and so results are received immediately...
							NativeErrorCode = 0,
							ResultCode = 0,
							SystemEntryPointId = modifyAction.SystemEntryPointId,
							ResultVariables = new Dictionary<string, object> { { "objectUri", newUri } }
						}
					};

				default:
					throw new NotSupportedException($"Object type {objectType} not supported.");
			}
		}

		/// <summary>
		/// Modifies (sets) properties of the object.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The object uri of the object to export.</param>
		/// <param name="propertyChanges">The properties to set, pair of property id and value,
		/// (Sample property value types depending on the data (property id):
		/// <see cref="LdapAttributes.DisplayName"/> a string (type <code>typeof(string)</code>),
		/// <see cref="LdapAttributes.GroupType"/> an integer (<code>typeof(int)</code>)).</param>
		/// <returns>The modify results.</returns>
		/// <exception cref="NotSupportedException"></exception>
		public virtual ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection,
			int modificationId, ModifyActionData modifyAction, string objectUri, ModifyObjectPropertyData[] propertyChanges)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Change the ACL inheritance flag.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The URI of the object to change the ACL inheritance flag.</param>
		/// <param name="setProtectedOnly">Specifies if directory ACL inheritance flag should be set as protected.</param>
		/// <param name="setInheritanceFromParent">Specifies if directory ACL inheritance flag should be set from parent.</param>
		/// <param name="pushToChildren">Specifies if directory ACLs (inheritance flag) should be pushed to children directories</param>
		/// <param name="removeProtectedAceEntries">Specifies if protected ACE entries should be removed.</param>
		/// <returns>The modify results.</returns>
		public virtual ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager,
			IDisposable resourceConnection,
			int modificationId, ModifyActionData modifyAction, string objectUri,
			bool setProtectedOnly,
			bool setInheritanceFromParent,
			bool pushToChildren,
			bool removeProtectedAceEntries)
		{
			initializeMembers(serviceManager);

			var modifyResults = new List<ModifyResultData>();
			try
			{
				// A share root is changed only when it is already protected. An unprotected share
				// produces no result entry at all.
				if (!fileSystem.IsShare(objectUri)
					|| (fileSystem.IsShare(objectUri)
						&& fileSystem.IsDirectoryProtected(objectUri)))
				{
					fileSystem.ChangeAclInheritance(objectUri,
						setProtectedOnly,
						setInheritanceFromParent,
						pushToChildren,
						removeProtectedAceEntries);

					modifyResults.Add(new ModifyResultData
					{
						ObjectUri = objectUri,
						IsFinished = true,
						ResultCode = (int)ModifyResultCodes.Success
					});
				}
			}
			catch (Exception exception)
			{
				// Failures are returned as a result rather than thrown. IsFinished is left at its
				// default here, unlike the success entry.
				modifyResults.Add(new ModifyResultData
				{
					ObjectUri = objectUri,
					ResultCode = ResultCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
					NativeErrorCode = NativeErrorCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
					NativeErrorMessage = NativeErrorMessageMapper(serviceManager, resourceConnection, modifyAction, exception)
				});
			}

			return modifyResults.ToArray();
		}

		/// <summary>
		/// Change the ACL (DACL and/or SACL) of the object.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The URI of the object to change the ACL.</param>
		/// <param name="ownerAccountReferences">The owner to change (Null, if owner should not be changed).
		/// Element 0: current owner, Element 1: desired owner.</param>
		/// <param name="changeChildrenOwner">Specifies if child ACL (DACL and SACL) owners should also be changed.
		/// No application when owner is not changed.</param>
		/// <param name="changeDocumentsOwner">Specifies if all document ACL (DACL and SACL) owners should also be changed.
		/// No application when owner is not changed.</param>
		/// <param name="removeAccessControlListEntries">The ACL entries to remove or disable (Null, if no entries should be removed or disabled).
		/// Notice, that only external ACL entries can be disabled. Corresponding protected ACL entries count will be increased.</param>
		/// <param name="addAccessControlListEntries">The ACL entries to add or enable (Null, if no entries should be added or enabled).
		/// Notice, that before adding/removing ACE they will be normalized (sort, optimize...) thus inquire DACL/SACL again after Change Acl.</param>
		/// <param name="requiredAccessControlListEntries">The ACL entries to require (Null, if ACL should not be rolled back).
		/// If one/more of these entries are removed/modified, ACL change should be rolled back.
		/// If required ACL entries are null, all ACL entries are required. If required ACL entries are empty, no ACL entries are required.</param>
		/// <returns>The modify results.</returns>
		public virtual ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner, AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries)
		{
			initializeMembers(serviceManager);

			// Depth 0 marks the top-level call. At that level, errors are rethrown instead of
			// being recorded as results.
			return changeAcl(serviceManager, resourceConnection, modificationId, modifyAction, objectUri, ownerAccountReferences, changeChildrenOwner,
				changeDocumentsOwner, removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries, 0);
		}

		/// <summary>
		/// Moves an object to a different directory.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The URI of the object to move.</param>
		/// <param name="newParentUri">The parent URI of the new location.</param>
		/// <returns>The modify results.</returns>
		/// <exception cref="NotSupportedException"></exception>
		public virtual ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, string newParentUri)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Deletes an object.
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The URI of the object to delete.</param>
		/// <returns>The modify results.</returns>
		/// <exception cref="NotImplementedException"></exception>
		public ModifyResultData[] DeleteObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Modifies an account group (add or remove member accounts).
		/// </summary>
		/// <param name="serviceManager">The service manager instance.</param>
		/// <param name="resourceConnection">The resource connection.</param>
		/// <param name="modificationId">The modification process id.</param>
		/// <param name="modifyAction">The modify action that contains the values of the properties to change.</param>
		/// <param name="objectUri">The URI of the account group to modify.</param>
		/// <param name="groupAccountReferences">Account references of the group and member accounts to remove/add.
		/// Element 0: account reference of the group account; Element 1: account reference of the member accounts to remove or add.</param>
		/// <param name="removeMembers">(Optional) The account array specifying what accounts to remove from the group.</param>
		/// <param name="addMembers">(Optional) The account array specifying what accounts to add to the group.</param>
		/// <returns>The modify results.</returns>
		/// <exception cref="NotImplementedException"></exception>
		public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager, IDisposable resourceConnection,
			int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] groupAccountReferences,
			AccountReferenceData[][] removeMembers,
			AccountReferenceData[][] addMembers)
		{
			throw new NotImplementedException();
		}

		private void initializeMembers(ServiceManager serviceManager)
		{
			// The feature is fetched once. Later calls keep the cached instance even if a
			// different service manager is passed.
			fileSystem = fileSystem ?? serviceManager.GetFeature<IFileSystem>();
		}

		private ModifyResultData[] changeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId,
			ModifyActionData modifyAction,
			string objectUri,
			AccountReferenceData[] ownerAccountReferences,
			bool changeChildrenOwner,
			bool changeDocumentsOwner,
			AccessControlListEntryData[] removeAccessControlListEntries,
			AccessControlListEntryData[] addAccessControlListEntries,
			AccessControlListEntryData[] requiredAccessControlListEntries, int depth)
		{
			var modifyResults = new List<ModifyResultData>();

			var acl = fileSystem.GetDirectorySecurity(objectUri);
			// The security is changed when no owner change is requested, or when the current owner
			// matches the expected owner at index 0 by account-name id. Otherwise the directory is
			// left as it is, but its files and subfolders are still visited.
			if (ownerAccountReferences == null || (acl.OwnerAccountReference.Type == (int)AccountReferenceTypes.NameType &&
				ownerAccountReferences[0].Type == (int)AccountReferenceTypes.NameType &&
				acl.OwnerAccountReference.Id.Equals(ownerAccountReferences[0].Id)))
			{
				try
				{
					fileSystem.ChangeDirectorySecurity(objectUri, ownerAccountReferences != null ? ownerAccountReferences[1] : null,
						removeAccessControlListEntries,
						addAccessControlListEntries, requiredAccessControlListEntries);

					modifyResults.Add(new ModifyResultData { IsFinished = true, ObjectUri = objectUri, ResultCode = (int)ModifyResultCodes.Success });
				}
				catch (Exception exception)
				{
					// Only the top-level directory propagates the exception. For children, the
					// error becomes a result and their own files and subfolders are not processed.
					if (depth == 0)
						throw;
					
					modifyResults.Add(new ModifyResultData
					{
						IsFinished = true,
						ObjectUri = objectUri,
						ResultCode = ResultCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
						NativeErrorCode = NativeErrorCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
						NativeErrorMessage = NativeErrorMessageMapper(serviceManager, resourceConnection, modifyAction, exception)
					});
					return modifyResults.ToArray();
				}
			}
			// Files and subfolders are visited only for owner changes. ACE changes apply to the
			// top directory alone, because recursive calls pass null ACE lists.
			if (ownerAccountReferences != null && ownerAccountReferences.Length > 1)
			{
				if (changeDocumentsOwner)
				{
					foreach (var documentOnDacl in fileSystem.GetFiles(objectUri, null, SearchOption.TopDirectoryOnly))
					{
						var documentAcl = fileSystem.GetFileSecurity(documentOnDacl);
						// Only files whose current owner matches the expected owner are changed.
						// Files with a different owner are skipped without adding a result.
						if (documentAcl.OwnerAccountReference.Type == (int)AccountReferenceTypes.NameType &&
							ownerAccountReferences[0].Type == (int)AccountReferenceTypes.NameType &&
							documentAcl.OwnerAccountReference.Id.Equals(ownerAccountReferences[0].Id))
						{
							try
							{
								//Change only the owner for the file on Dacl branch
								fileSystem.ChangeFileSecurity(documentOnDacl, ownerAccountReferences[1],
									null,
									null,
									null);
								// This success entry has no ObjectUri, unlike the failure entry
								// below.
								modifyResults.Add(new ModifyResultData { IsFinished = true, ResultCode = (int)ModifyResultCodes.Success });
							}
							catch (Exception exception)
							{
								if (depth == 0) throw;
								modifyResults.Add(new ModifyResultData
								{
									IsFinished = true,
									ObjectUri = documentOnDacl,
									ResultCode = ResultCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
									NativeErrorCode = NativeErrorCodeMapper(serviceManager, resourceConnection, modifyAction, exception),
									NativeErrorMessage = NativeErrorMessageMapper(serviceManager, resourceConnection, modifyAction, exception)
								});
							}
						}
					}
				}

				if (changeChildrenOwner)
				{
					foreach (var directoryOnDacl in fileSystem.GetDirectories(objectUri, null, SearchOption.TopDirectoryOnly))
					{
						// The recursion visits one level at a time and passes the same owner pair
						// and flags, so the whole subtree is walked. Depth grows by one so that
						// child errors are recorded instead of thrown.
						modifyResults.AddRange(changeAcl(serviceManager, resourceConnection, modificationId, modifyAction, directoryOnDacl, ownerAccountReferences,
							changeChildrenOwner, changeDocumentsOwner, null, null, null, depth + 1));
					}
				}
			}

			return modifyResults.ToArray();
		}
	}
}
