/*
 * Simulates Active Directory modifications. The property, ACL and move operations each return one
 * finished ModifyResultData, built only from the given modification id, action and object URI,
 * with ResultCode 0, NativeErrorCode -1 and no message. None of them reads the service manager or
 * the connection. ACL inheritance changes throw NotSupportedException instead. Impersonation is
 * switched off, since nothing here acts on a real resource.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.modification;
using System;

namespace welvanix.technologies.activeDirectory.connector
{
    public sealed class ActiveDirectorySimulationTechnologyModificationConnector : ActiveDirectoryTechnologyModificationConnector
    {
        /// <summary>
        /// No operation in this class depends on a security context, so none is requested.
        /// </summary>
        public override bool RequireImpersonation => false;

        /// <summary>
        /// The propertyChanges are not read. ModifyActionId and SystemEntryPointId are copied from
        /// modifyAction, so a null modifyAction throws NullReferenceException.
        /// </summary>
        public override ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, ModifyObjectPropertyData[] propertyChanges)
        {
            return new ModifyResultData[] { new ModifyResultData()
            {
                ModifyActionId = modifyAction.ModifyActionId,
                IsFinished = true,
                ModificationId = modificationId,
                SystemEntryPointId = modifyAction.SystemEntryPointId,
                ObjectUri = objectUri,
                ResultCode = 0,
                NativeErrorCode = -1,
                NativeErrorMessage = null
            }};
        }

        public override ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries)
        {
            // Unlike the other operations this one is not simulated, so any inheritance change
            // routed here fails with this exception.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same result shape as ChangeObjectProperties; the owner references and the three ACE
        /// arrays are ignored.
        /// </summary>
        public override ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner, AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            return new ModifyResultData[] { new ModifyResultData()
            {
                ModifyActionId = modifyAction.ModifyActionId,
                IsFinished = true,
                ModificationId = modificationId,
                SystemEntryPointId = modifyAction.SystemEntryPointId,
                ObjectUri = objectUri,
                ResultCode = 0,
                NativeErrorCode = -1,
                NativeErrorMessage = null
            } };
        }

        /// <summary>
        /// newParentUri is ignored and ObjectUri keeps the old location, so the result does not
        /// carry the move's target.
        /// </summary>
        public override ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, string newParentUri)
        {
            return new ModifyResultData[] { new ModifyResultData()
            {
                ModifyActionId = modifyAction.ModifyActionId,
                IsFinished = true,
                ModificationId = modificationId,
                SystemEntryPointId = modifyAction.SystemEntryPointId,
                ObjectUri = objectUri,
                ResultCode = 0,
                NativeErrorCode = -1,
                NativeErrorMessage = null
            } };
        }
    }
}
