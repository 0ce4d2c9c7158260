/*
 * Base for bottom-up list-access analyzers, giving predicates that classify ACL entries by their
 * rights string, inheritance state and hierarchy flags. Rights are compared as decimal strings of
 * FileSystemRights values, so an entry matches only when its Rights text equals that number
 * exactly. All predicates accept only explicit entries. ServiceManager must be set before
 * IsListGroupWellKnowSid is called.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.services.analysis;
using System.Security.AccessControl;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.analyzers
{
    public abstract class ListAccessObjectTreeAnalyzer : BottomUpObjectTreeAnalyzer<ListAccessAnalyzerConfigurationData>
    {
        /// <summary>
        /// Entry rights are held as decimal text, so the enum masks are converted to that form
        /// once, when the analyzer is created.
        /// </summary>
        readonly string readAndExecuteRight = ((long)FileSystemRights.ReadAndExecute).ToString();
        readonly string modifyRight = ((long)FileSystemRights.Modify).ToString();

        protected AccountReferenceEqualityComparer AccountComparer { get; } = new AccountReferenceEqualityComparer();

        protected ServiceManager ServiceManager { get; set; }

        /// <summary>
        /// A list-group entry is explicit ReadAndExecute with no inheritance flags, so it covers
        /// only the object it sits on.
        /// </summary>
        protected bool IsListGroupAce(AccessControlListEntryData ace)
        {
            return ace.Rights == readAndExecuteRight && !ace.IsInherited && ace.HierarchyFlags == 0;
        }

        protected bool IsListContentGroupAce(AccessControlListEntryData ace)
        {
            // ObjectInherit alone: ReadAndExecute passes to files but not to subfolders.
            return ace.Rights == readAndExecuteRight && !ace.IsInherited && ace.HierarchyFlags == (byte)InheritanceFlags.ObjectInherit;
        }

        protected bool IsModifyAce(AccessControlListEntryData ace)
        {
            // ObjectInherit | ContainerInherit gives 3, so Modify must reach both files and
            // subfolders to match.
            return ace.Rights == modifyRight && !ace.IsInherited && ace.HierarchyFlags == ((byte)InheritanceFlags.ObjectInherit | (byte)InheritanceFlags.ContainerInherit);
        }

        protected bool IsDenyListGroupAce(AccessControlListEntryData ace)
        {
            // Requires AccessType 1, plus the same explicit, flag-free conditions as a list-group
            // entry.
            return ace.Rights == "65536" && !ace.IsInherited && ace.HierarchyFlags == 0 && ace.AccessType == 1; // 65536 = Delete
        }

        protected bool IsListGroupWellKnowSid(string listGroupSid)
        {
            // Looks up the detector on every call and turns the SID string into a SID-type account
            // reference before asking it.
            return ServiceManager.GetFeature<IWellKnownAccountDetector>().IsWellKnownAccount(listGroupSid.ToAccountReference(AccountReferenceTypes.SidType));
        }
    }
}
