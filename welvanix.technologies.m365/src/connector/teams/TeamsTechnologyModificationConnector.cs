/*
 * Gives the modification pipeline a Teams connector with nothing to run. The two impersonation
 * properties and the action id list return ordinary values, so callers that only read them see no
 * error. Each method throws NotSupportedException before it uses any argument, including the
 * resource connection. It keeps no state.
 */
using System;
using System.Collections.Generic;

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;

using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

/// <summary>
/// Changes are not supported: no modify action ids are advertised, and every operation throws
/// NotSupportedException.
/// </summary>
public sealed class TeamsTechnologyModificationConnector : ITechnologyModificationConnector
{
    /// <summary>
    /// Each read allocates a new zero-length array, so no instance is shared between callers.
    /// </summary>
    public int[] SupportedModifyActionIds => new int[0];

    /// <summary>
    /// Impersonation is off, and ImpersonationLoginType reports 0 to match.
    /// </summary>
    public bool RequireImpersonation => false;
    public int ImpersonationLoginType => 0;

    /// <summary>
    /// None of the three mappers can turn an exception into a result code, native code or message.
    /// A caller that uses them receives NotSupportedException in place of the mapped value.
    /// </summary>
    public int ResultCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection,
        ModifyActionData modifyAction,
        Exception exception) =>
        throw new NotSupportedException();

    public int NativeErrorCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection,
        ModifyActionData modifyAction,
        Exception exception) =>
        throw new NotSupportedException();

    public string NativeErrorMessageMapper(ServiceManager serviceManager, IDisposable resourceConnection,
        ModifyActionData modifyAction,
        Exception exception) =>
        throw new NotSupportedException();

    /// <summary>
    /// As a comparer this throws, so sorting modify actions with it fails once two actions are
    /// compared.
    /// </summary>
    public int CompareModifyActions(ModifyActionData x, ModifyActionData y) => throw new NotSupportedException();

    /// <summary>
    /// The method throws before any work, so the set passed by reference is left as the caller gave
    /// it.
    /// </summary>
    public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions,
        ref HashSet<Guid> removedModifyActionIds) =>
        throw new NotSupportedException();

    /// <summary>
    /// No independence decision is ever returned; callers get NotSupportedException.
    /// </summary>
    public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2) =>
        throw new NotSupportedException();

    /// <summary>
    /// Object creation throws before it touches resourceConnection or the properties, and no
    /// ModifyResultData is produced.
    /// </summary>
    public ModifyResultData[] CreateObject(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId, ModifyActionData modifyAction, string parentObjectUri, string objectName, int objectType,
        PropertyData[] properties, bool inheritAcl) => throw new NotSupportedException();

    public ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId, ModifyActionData modifyAction, string objectUri,
        ModifyObjectPropertyData[] propertyChanges) => throw new NotSupportedException();

    /// <summary>
    /// Inheritance changes throw whatever the combination of flags.
    /// </summary>
    public ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId,
        ModifyActionData modifyAction, string objectUri, bool setProtectedOnly, bool setInheritanceFromParent,
        bool pushToChildren,
        bool removeProtectedAceEntries) => throw new NotSupportedException();

    /// <summary>
    /// ACL and owner changes throw before any entry list is read.
    /// </summary>
    public ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId, ModifyActionData modifyAction, string objectUri,
        AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner,
        AccessControlListEntryData[] removeAccessControlListEntries,
        AccessControlListEntryData[] addAccessControlListEntries,
        AccessControlListEntryData[] requiredAccessControlListEntries) => throw new NotSupportedException();

    public ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId, ModifyActionData modifyAction, string objectUri,
        string newParentUri) => throw new NotSupportedException();

    /// <summary>
    /// Deletion throws, just as the move above does.
    /// </summary>
    public ModifyResultData[] DeleteObject(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId,
        ModifyActionData modifyAction, string objectUri) => throw new NotSupportedException();

    /// <summary>
    /// Group membership changes throw, even when removeMembers and addMembers are both empty.
    /// </summary>
    public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager, IDisposable resourceConnection,
        int modificationId, ModifyActionData modifyAction, string objectUri,
        AccountReferenceData[] groupAccountReferences, AccountReferenceData[][] removeMembers,
        AccountReferenceData[][] addMembers) => throw new NotSupportedException();
}
