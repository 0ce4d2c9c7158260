/*
 * Stands in for the file system modification connector during simulation. Both ACL operations
 * ignore their inputs and the resource connection and report immediate success, so modification
 * workflows can run without touching any file system. Each call builds one result that echoes the
 * modification id, the action's ids and the object URI.
 */
using System;
using welvanix.core.framework.data.io;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>This implementation of the technology modification connector is used instead of the technology connector when running the automated tests.</summary>
    public sealed class FileSystemSimulationTechnologyModificationConnector : FileSystemTechnologyModificationConnector
    {
        /// <summary>
        /// Returning false tells callers that no impersonation is needed before invoking these
        /// simulated operations.
        /// </summary>
        public override bool RequireImpersonation
        {
            get { return false; }
        }

        public override ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries)
        {
            // A single entry with IsFinished set and ResultCode 0 reports completion; none of the
            // inheritance flags are read.
            return new[] {
                new ModifyResultData {ModifyActionId=modifyAction.ModifyActionId,IsFinished= true,ModificationId= modificationId,SystemEntryPointId=modifyAction.SystemEntryPointId,ObjectUri=objectUri,ResultCode = 0,NativeErrorCode=-1,NativeErrorMessage=null }
            };
        }

        public override ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId, ModifyActionData modifyAction, string objectUri, welvanix.core.framework.data.security.AccountReferenceData[] ownerAccountReferences, bool changeChildrenOwner, bool changeDocumentsOwner, AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            // Owner, removed, added and required entries are all ignored, so the result matches
            // the one from ChangeAclInheritance.
            return new[] {
                new ModifyResultData {ModifyActionId=modifyAction.ModifyActionId,IsFinished= true,ModificationId= modificationId,SystemEntryPointId=modifyAction.SystemEntryPointId,ObjectUri=objectUri,ResultCode = 0,NativeErrorCode=-1,NativeErrorMessage=null }
            };
        }
    }
}
