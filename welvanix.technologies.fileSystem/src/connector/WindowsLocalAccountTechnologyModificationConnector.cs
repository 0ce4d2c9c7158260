/*
 * Presents a modification connector for Windows local accounts that accepts no modification work.
 * It advertises no supported action ids and no need for impersonation. Every mapper, summarizing,
 * independence and object-changing method throws NotSupportedException. The one working member is
 * CompareModifyActions, which orders modify actions by their changed object URI in descending
 * ordinal order.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.fileSystem.connector
{
    public sealed class WindowsLocalAccountTechnologyModificationConnector
        : ITechnologyModificationConnector
    {
        /// <summary>
        /// An empty array is returned, so no modify action id is advertised as supported by this
        /// connector.
        /// </summary>
        public int[] SupportedModifyActionIds => Array.Empty<int>();

        public bool RequireImpersonation => false;

        /// <summary>
        /// The fixed value 3 is returned even though RequireImpersonation reports false.
        /// </summary>
        public int ImpersonationLoginType => 3;

        /// <summary>
        /// Throws for any input, as does every other mapper and operation in this class except
        /// CompareModifyActions, so no exception is ever turned into a result code here.
        /// </summary>
        public int ResultCodeMapper(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ModifyActionData modifyAction
            , Exception exception)
        {
            throw new NotSupportedException();
        }

        public int NativeErrorCodeMapper(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ModifyActionData modifyAction
            , Exception exception)
        {
            throw new NotSupportedException();
        }

        public string NativeErrorMessageMapper(ServiceManager serviceManager
            , IDisposable resourceConnection
            , ModifyActionData modifyAction
            , Exception exception)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The arguments go to CompareOrdinal in reverse (y before x), which gives descending
        /// ordinal order of ChangedObjectUri. Example: with x a child '/srv/groups/g' and y its
        /// parent '/srv/groups', CompareOrdinal(parent, child) is negative, so the child sorts
        /// before its parent. A null URI compares lower than any string, but a null x or y itself
        /// throws NullReferenceException on the property access.
        /// </summary>
        public int CompareModifyActions(ModifyActionData x, ModifyActionData y)
        {
            return string.CompareOrdinal(y.ChangedObjectUri, x.ChangedObjectUri);
        }

        /// <summary>
        /// Throws without touching removedModifyActionIds, so the ref set stays exactly as the
        /// caller passed it.
        /// </summary>
        public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions
            , ref HashSet<Guid> removedModifyActionIds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws instead of judging independence, so no pair of actions is ever classified here.
        /// </summary>
        public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Creation throws NotSupportedException for every argument combination and returns no
        /// ModifyResultData, as do the property, ACL, move, delete and membership operations below.
        /// </summary>
        public ModifyResultData[] CreateObject(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string parentObjectUri
            , string objectName
            , int objectType
            , PropertyData[] properties
            , bool inheritAcl)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri
            , ModifyObjectPropertyData[] propertyChanges)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri
            , bool setProtectedOnly
            , bool setInheritanceFromParent
            , bool pushToChildren
            , bool removeProtectedAceEntries)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] ChangeAcl(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri
            , AccountReferenceData[] ownerAccountReferences
            , bool changeChildrenOwner
            , bool changeDocumentsOwner
            , AccessControlListEntryData[] removeAccessControlListEntries
            , AccessControlListEntryData[] addAccessControlListEntries
            , AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] MoveObject(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri
            , string newParentUri)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] DeleteObject(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri)
        {
            throw new NotSupportedException();
        }

        public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager
            , IDisposable resourceConnection
            , int modificationId
            , ModifyActionData modifyAction
            , string objectUri
            , AccountReferenceData[] groupAccountReferences
            , AccountReferenceData[][] removeMembers
            , AccountReferenceData[][] addMembers)
        {
            throw new NotSupportedException();
        }
    }
}
