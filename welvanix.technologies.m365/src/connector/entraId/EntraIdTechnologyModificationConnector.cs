/*
 * Applies Entra ID modifications. Property changes, deletion and group membership changes go
 * through an EntraIdResourceService obtained from the resource connection. Creating, moving, ACL
 * and inheritance changes throw NotSupportedException. Microsoft Graph OData errors are translated
 * into result codes, native codes and messages. Modify actions with action id 41 for the same
 * object and entry point are merged into one, and the consumed ids are recorded in a set shared
 * with the caller. Actions on different object URIs are treated as independent.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.services.entraId;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyModificationConnector : ITechnologyModificationConnector
{
    #region ITechnologyModificationConnector implementation

    /// <summary>
    /// A new array is created on each access.
    /// </summary>
    public int[] SupportedModifyActionIds => new []
    {
        41,
        51,
        50,
    };
    public bool RequireImpersonation => false;
    public int  ImpersonationLoginType => 0;

    /// <summary>
    /// Only an OData error whose code is "Unauthorized" maps to 2. Every other OData error, and
    /// every non-OData exception, maps to int.MaxValue.
    /// </summary>
    public int ResultCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
    {
        if (!exception.IsODataError(out var odata))
        {
            return int.MaxValue;
        }

        if (odata.Error.Code == "Unauthorized")
        {
            return 2;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// For an OData error this is the HTTP response status code; for any other exception it is the
    /// exception's HResult.
    /// </summary>
    public int NativeErrorCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
    {
        if (!exception.IsODataError(out var odata))
        {
            return exception.HResult;
        }

        return odata.ResponseStatusCode;
    }

    /// <summary>
    /// The message comes from the same source as the native code: the OData error body, or else the
    /// exception itself.
    /// </summary>
    public string NativeErrorMessageMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
    {
        if (!exception.IsODataError(out var odata))
        {
            return exception.Message;
        }

        return odata.Error.Message;
    }

    public int CompareModifyActions(ModifyActionData x, ModifyActionData y)
    {
        // The ordinal comparison places actions on the same object next to each other when sorted.
        return string.Compare(x.ChangedObjectUri, y.ChangedObjectUri, StringComparison.Ordinal);
    }

    public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions, ref HashSet<Guid> removedModifyActionIds)
    {
        // The input is materialized so the inner Where can rescan all actions without enumerating
        // the source again.
        var input = uriModifyActions.ToArray();
        var accumulated = new List<ModifyActionData>();

        foreach (var inputModifyAction in input)
        {
            // Only technology 4 actions with action id 41 that are not already consumed start a
            // summary. Actions failing these checks do not appear in the result at all.
            if (inputModifyAction.TechnologyId != 4) continue;
            if (removedModifyActionIds.Contains(inputModifyAction.ModifyActionId)) continue;
            if (inputModifyAction.ActionId != 41) continue;

            // The match includes the current action itself and does not recheck technology or the
            // consumed set. Example: A, B and C share a URI and entry point with id 41. Processing
            // A consumes all three and produces one summary, and B and C are then skipped.
            var sameModifyActions = input.Where(action => action.ChangedObjectUri == inputModifyAction.ChangedObjectUri && action.ActionId == inputModifyAction.ActionId && action.SystemEntryPointId == inputModifyAction.SystemEntryPointId).ToArray();
            var summaryModifyAction = inputModifyAction.Copy();

            foreach (var sameModifyAction in sameModifyActions)
            {
                // The set is shared by ref, so consumed ids also stay skipped in later calls that
                // receive the same set.
                removedModifyActionIds.Add(sameModifyAction.ModifyActionId);

                // The summary gains each matched action's id as a source and its explanations, in
                // input order.
                summaryModifyAction.SourceModifyActionIds = summaryModifyAction.SourceModifyActionIds.Concat(sameModifyAction.ModifyActionId.GetArray()).ToArray();
                summaryModifyAction.Explanations = summaryModifyAction.Explanations.Concat(sameModifyAction.Explanations).ToArray();
            }

            accumulated.Add(summaryModifyAction);
        }

        return accumulated.ToArray();
    }

    public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2)
    {
        // The comparison is an ordinal, case-sensitive string equality; only actions on exactly
        // the same URI count as dependent.
        return !modifyAction1.ChangedObjectUri.Equals(modifyAction2.ChangedObjectUri);
    }

    public ModifyResultData[] CreateObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string parentObjectUri, string objectName, int objectType, PropertyData[] properties, bool inheritAcl)
    {
        throw new NotSupportedException();
    }

    public ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, ModifyObjectPropertyData[] propertyChanges)
    {
        // The service is resolved from the connection passed in, so the caller must pass a
        // connection that EntraIdResourceService can use.
        return EntraIdResourceService.FromResourceConnection(resourceConnection).ChangeObjectProperties(objectUri, propertyChanges);
    }

    public ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries)
    {
        throw new NotSupportedException();
    }

    public ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner, AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries)
    {
        throw new NotSupportedException();
    }

    public ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, string newParentUri)
    {
        throw new NotSupportedException();
    }

    public ModifyResultData[] DeleteObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri)
    {
        if (objectUri == null) throw new ArgumentNullException(nameof(objectUri));

        return EntraIdResourceService.FromResourceConnection(resourceConnection).DeleteObject(objectUri);
    }

    public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] groupAccountReferences, AccountReferenceData[][] removeMembers, AccountReferenceData[][] addMembers)
    {
        if (objectUri == null) throw new ArgumentNullException(nameof(objectUri));

        if (groupAccountReferences == null) throw new ArgumentNullException(nameof(groupAccountReferences));

        // Either list may be null, but not both. When both are null, the two argument errors are
        // thrown together in one AggregateException.
        if (addMembers == null && removeMembers == null)
        {
            throw new AggregateException(new ArgumentNullException(nameof(addMembers)), new ArgumentNullException(nameof(removeMembers)));
        }

        return EntraIdResourceService.FromResourceConnection(resourceConnection).ChangeGroupMembership(objectUri,groupAccountReferences, removeMembers, addMembers);
    }

    #endregion
}
