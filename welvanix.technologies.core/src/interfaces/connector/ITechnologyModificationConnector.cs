/*
 * Runs modify actions against a target system for a technology. Each write method takes the
 * service manager, an open resource connection typed as IDisposable, the modification id and the
 * ModifyActionData. It returns an array of ModifyResultData, so one action can yield several
 * results. Three mappers turn an exception from an action into a result code, a native error code
 * and a native error message. Comparison, summarizing and independence checks let callers order
 * and merge actions for a URI before they run.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.services;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.modification;

    public interface ITechnologyModificationConnector
    {
        public int[] SupportedModifyActionIds { get; }

        public bool RequireImpersonation { get; }

        public int ImpersonationLoginType { get; }

        /// <summary>
        /// The three mappers share one signature, so each sees the connection, the action and the
        /// exception together.
        /// </summary>
        public int ResultCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception);

        public int NativeErrorCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception);

        public string NativeErrorMessageMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception);

        /// <summary>
        /// The (x, y) to int shape matches a comparison delegate, so the method can drive sorting
        /// of modify actions.
        /// </summary>
        public int CompareModifyActions(ModifyActionData x, ModifyActionData y);

        /// <summary>
        /// removedModifyActionIds is passed by ref, so it can be reassigned as well as filled;
        /// callers must read the variable after the call, not a reference taken before it.
        /// </summary>
        public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions, ref HashSet<Guid> removedModifyActionIds);

        /// <summary>
        /// IModifyActionOptimizer declares the same check under the name
        /// AreIndependentModifyActions.
        /// </summary>
        public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2);

        /// <summary>
        /// The new object is described by its parent URI, name, object type and properties, not by
        /// a full URI of its own.
        /// </summary>
        public ModifyResultData[] CreateObject(ServiceManager serviceManager, IDisposable resourceConnection,
                                               int modificationId, ModifyActionData modifyAction, string parentObjectUri,
                                               string objectName, int objectType,
                                               PropertyData[] properties, bool inheritAcl);

        public ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri,
                                                         ModifyObjectPropertyData[] propertyChanges);
        
        /// <summary>
        /// The four inheritance flags come in one call, so an implementation sees the whole
        /// inheritance change at once.
        /// </summary>
        public ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, 
                                                       ModifyActionData modifyAction, string objectUri,
                                                       bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries);

        /// <summary>
        /// Owner change, ACE removal, ACE addition and required entries arrive together; the owner
        /// is an array of account references, not a single one.
        /// </summary>
        public ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, 
                                            AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner, 
                                            AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries);

        /// <summary>
        /// The destination is given only by the URI of the new parent.
        /// </summary>
        public ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, string newParentUri);

        /// <summary>
        /// Deletes an object from the target technology. All contained objects and documents are deleted recursively.
        /// Technologies might restrict to deleting objects, that have no members. 
        /// In this case read out group members first and delete them or change them via <see cref="ChangeGroupMembers"/> modification.
        /// Warning!!! Deleting of local security authority users and groups could block all access to the system.
        /// </summary>
        public ModifyResultData[] DeleteObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri);
        
        /// <summary>
        /// removeMembers and addMembers are jagged arrays, so each of their entries is itself an
        /// array of member references.
        /// </summary>
        public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] groupAccountReferences,
                                                     AccountReferenceData[][] removeMembers, AccountReferenceData[][] addMembers)
;
    }
}
