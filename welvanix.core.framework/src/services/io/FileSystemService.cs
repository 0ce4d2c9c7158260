/*
 * Wraps System.IO for directories, files and their NTFS security, lists and reads Windows shares
 * through ShareNativeMethods, and watches single files for changes. Directory and file security
 * share one path: getSecurity reads the platform object, and getAcl turns its rules into
 * AccessControlListData through toAccessControlListEntry. On the way back, setAcl or
 * changeSecurity build rules with toAccessRule, and setSecurity writes the whole object once. The
 * two watcher dictionaries are shared state and are only changed under the lock on fileWatchers.
 * Exit disposes every watcher still registered.
 */
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.io;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace welvanix.core.framework.services.io
{
    /// <summary>
    /// The native file system of the machine, with NTFS and share security as access control
    /// lists. Where the platform keeps no such lists (Mono on Unix), security reads give null.
    /// </summary>
    public sealed class FileSystemService : Service, IFileSystem, IFileWatcher
    {
        /// <summary>
        /// Stored as the TechnologyId of every ACL this class returns, for paths and shares alike.
        /// </summary>
        private const int FileSystemTechnologyId = 3;

        /// <summary>
        /// SYNCHRONIZE is left out of stored masks, e.g. full control is stored as 983551.
        /// </summary>
        private const int SynchronizeRight = 0x100000;

        /// <summary>
        /// One watcher per watched full path. Keys compare ignoring case, so two spellings of the
        /// same path share one watcher.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> fileWatchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handlers per full path, in registration order. This dictionary is filled and emptied
        /// together with fileWatchers, and the lock on fileWatchers guards both.
        /// </summary>
        private readonly Dictionary<string, List<Action<string>>> fileChangedHandlers = new Dictionary<string, List<Action<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shares and their security come from netapi32, so on any other platform those methods
        /// return an empty array or null without calling it.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        #region Directory
        public void CreateDirectory(string directoryPathName, bool inheritanceEnabled = true)
        {
            Directory.CreateDirectory(directoryPathName);

            // Turning inheritance off protects the new directory but keeps its inherited rules as
            // explicit copies, so its access stays the same until those copies are changed.
            if (!inheritanceEnabled)
                ChangeAclInheritance(directoryPathName, true, false, false, false);
        }

        public bool DirectoryExists(string directoryPathName) => Directory.Exists(directoryPathName);

        public void DirectoryDelete(string directoryPathName, bool deleteRecursive) => Directory.Delete(directoryPathName, deleteRecursive);

        public FileSystemEntryInformationData[] GetEntries(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly, bool includeFiles = false, bool includeFileSize = false)
        {
            var directory = new DirectoryInfo(directoryPathName);
            // Without includeFiles only directories are enumerated. A null pattern matches every
            // name, and searchOption can reach into all subdirectories.
            var entries = includeFiles ? directory.EnumerateFileSystemInfos(pattern ?? "*", searchOption) : directory.EnumerateDirectories(pattern ?? "*", searchOption);

            // ToArray walks the lazy enumeration here, so enumeration errors come out of this
            // call. FileSize is filled only for files and only when asked, else 0. IsSymlink is
            // set for any reparse point.
            return entries.Select(entry => new FileSystemEntryInformationData
            {
                PathName = entry.FullName,
                Name = entry.Name,
                IsFolder = entry is DirectoryInfo,
                FileSize = includeFileSize && entry is FileInfo file ? file.Length : 0,
                IsHidden = (entry.Attributes & FileAttributes.Hidden) != 0,
                IsSymlink = (entry.Attributes & FileAttributes.ReparsePoint) != 0
            }).ToArray();
        }

        public string[] GetFiles(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
            Directory.GetFiles(directoryPathName, pattern ?? "*", searchOption);

        public string[] GetDirectories(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
            Directory.GetDirectories(directoryPathName, pattern ?? "*", searchOption);
        #endregion

        #region Directory security
        /// <summary>
        /// Gives null where the platform keeps no access control lists; see getAcl.
        /// </summary>
        public AccessControlListData GetDirectorySecurity(string directoryPathName) => getAcl(directoryPathName, true);

        public void SetDirectorySecurity(string directoryPathName, AccessControlListData acl) => setAcl(directoryPathName, true, acl);

        public void ChangeDirectorySecurity(string directoryPathName, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null) =>
            changeSecurity(directoryPathName, true, newOwnerAccountReference, removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries);
        #endregion

        #region File
        /// <summary>
        /// Throws if the file does not exist.
        /// </summary>
        public long GetFileSize(string filePathName) => new FileInfo(filePathName).Length;

        public bool FileExists(string filePathName) => File.Exists(filePathName);

        public void FileDelete(string filePathName) => File.Delete(filePathName);

        /// <summary>
        /// File.Move fails when the target already exists instead of overwriting it.
        /// </summary>
        public void FileRename(string oldFilePathName, string newFilePathName) => File.Move(oldFilePathName, newFilePathName);

        public byte[] ReadAllBytes(string filePathName) => File.ReadAllBytes(filePathName);

        public string ReadAllText(string filePathName) => File.ReadAllText(filePathName);

        public void AppendAllText(string filePathName, string content) => File.AppendAllText(filePathName, content);

        public void WriteAllText(string filePathName, string content) => File.WriteAllText(filePathName, content);

        public void WriteAllBytes(string filePathName, byte[] content) => File.WriteAllBytes(filePathName, content);

        public Stream OpenRead(string filePathName) => File.OpenRead(filePathName);

        /// <summary>
        /// File.OpenWrite does not truncate: writing fewer bytes than the file holds leaves the old
        /// tail in place.
        /// </summary>
        public Stream OpenWrite(string filePathName) => File.OpenWrite(filePathName);

        /// <summary>
        /// Local time, as File.GetLastWriteTime returns it.
        /// </summary>
        public DateTime GetLastModifyTime(string filePathName) => File.GetLastWriteTime(filePathName);
        #endregion

        #region File security
        public AccessControlListData GetFileSecurity(string filePathName) => getAcl(filePathName, false);

        public void SetFileSecurity(string filePathName, AccessControlListData acl) => setAcl(filePathName, false, acl);

        public void ChangeFileSecurity(string filePathName, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null) =>
            changeSecurity(filePathName, false, newOwnerAccountReference, removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries);
        #endregion

        #region Acl inheritance
        /// <summary>
        /// Protecting keeps the inherited entries as explicit copies; inheriting again may drop the
        /// explicit entries; pushing lets every subdirectory inherit and drops its explicit entries.
        /// </summary>
        public void ChangeAclInheritance(string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries)
        {
            // A path that is not an existing directory is treated as a file, so a missing path
            // fails in getSecurity.
            var isDirectory = Directory.Exists(objectUri);
            var security = getSecurity(objectUri, isDirectory);

            // Protection wins when both flags are set. SetAccessRuleProtection(false, false) turns
            // inheritance back on, and its second argument only matters when protecting.
            if (setProtectedOnly)
                security.SetAccessRuleProtection(true, true);
            else if (setInheritanceFromParent)
                security.SetAccessRuleProtection(false, false);

            // With setProtectedOnly the explicit rules are kept even if removeProtectedAceEntries
            // is set.
            if (removeProtectedAceEntries && !setProtectedOnly)
                removeExplicitRules(security);

            // The target is written before its children, so they inherit from its new rules when
            // they are rewritten.
            setSecurity(objectUri, security);

            if (pushToChildren && isDirectory)
            {
                // Only directories are visited, at every depth; files below keep their own rules.
                foreach (var childDirectory in Directory.GetDirectories(objectUri, "*", SearchOption.AllDirectories))
                {
                    var childSecurity = getSecurity(childDirectory, true);
                    // Each child inherits again and loses every explicit rule, leaving only what
                    // comes down from the parent.
                    childSecurity.SetAccessRuleProtection(false, false);
                    removeExplicitRules(childSecurity);
                    setSecurity(childDirectory, childSecurity);
                }
            }
        }
        #endregion

        #region Shares
        public FileSystemShareInformationData[] GetShares(string fileServerName)
        {
            if (!IsWindows)
                return Array.Empty<FileSystemShareInformationData>();

            var serverName = fileServerName.GetUncPathServerName();
            // Asks for level 502 entries with -1 as the preferred length, so all entries arrive in
            // one buffer and no resume handle is needed. The total entry count is ignored.
            var result = ShareNativeMethods.NetShareEnum(serverName, ShareNativeMethods.ShareInfoLevel, out var buffer, -1, out var entriesRead, out _, IntPtr.Zero);

            // A non-zero status is a Win32 error code and is thrown as Win32Exception.
            if (result != 0)
                throw new Win32Exception(result);

            try
            {
                // ToArray must run inside try because the query is lazy and reads the native
                // buffer that finally frees. Entry i starts at buffer + i * size of ShareInfo502.
                // Only entries whose type equals DiskShareType exactly are kept, so a type
                // carrying extra flag bits is excluded. The Uri is built from the server name as
                // passed to NetShareEnum.
                return Enumerable.Range(0, entriesRead)
                                 .Select(i => Marshal.PtrToStructure<ShareNativeMethods.ShareInfo502>(buffer + i * Marshal.SizeOf<ShareNativeMethods.ShareInfo502>()))
                                 .Where(share => share.ShareType == ShareNativeMethods.DiskShareType)
                                 .Select(share => new FileSystemShareInformationData
                                 {
                                     Uri = $@"\\{serverName}\{share.NetName}",
                                     LocalPath = share.Path,
                                     Name = share.NetName,
                                     Description = share.Remark,
                                     MaxUses = share.MaxUses
                                 })
                                 .ToArray();
            }
            finally
            {
                // Frees the netapi32 buffer once every entry has been copied into managed strings.
                ShareNativeMethods.NetApiBufferFree(buffer);
            }
        }

        /// <summary>
        /// Share entries carry the share purpose; a share without a security descriptor gives null.
        /// </summary>
        public AccessControlListData GetShareSecurity(string shareUri)
        {
            // Other platforms and paths that are not share UNC paths give null instead of an
            // error.
            if (!IsWindows || !shareUri.IsShareUncPath())
                return null;

            // Reads a single share at the same level 502, so the descriptor field is filled.
            var result = ShareNativeMethods.NetShareGetInfo(shareUri.GetUncPathServerName(), shareUri.GetUncPathShareName(), ShareNativeMethods.ShareInfoLevel, out var buffer);

            if (result != 0)
                throw new Win32Exception(result);

            try
            {
                var share = Marshal.PtrToStructure<ShareNativeMethods.ShareInfo502>(buffer);

                if (share.SecurityDescriptor == IntPtr.Zero)
                    return null;

                // The descriptor lives inside the native buffer. Its bytes are copied out by its
                // own reported length before finally frees the buffer, and RawSecurityDescriptor
                // then parses them from offset 0.
                var securityDescriptorBytes = new byte[ShareNativeMethods.GetSecurityDescriptorLength(share.SecurityDescriptor)];
                Marshal.Copy(share.SecurityDescriptor, securityDescriptorBytes, 0, securityDescriptorBytes.Length);
                var securityDescriptor = new RawSecurityDescriptor(securityDescriptorBytes, 0);

                // Share entries have no inheritance: hierarchy flags are 0 and no entry is marked
                // inherited. A null DACL gives no entries, only CommonAce entries are kept, and
                // IsProtected stays at its default.
                return new AccessControlListData
                {
                    TechnologyId = FileSystemTechnologyId,
                    OwnerAccountReference = toAccountReference(securityDescriptor.Owner),
                    Aces = (securityDescriptor.DiscretionaryAcl?.OfType<CommonAce>() ?? Enumerable.Empty<CommonAce>())
                           .Select(ace => toAccessControlListEntry(ace.SecurityIdentifier, ace.AccessMask, ace.AceQualifier == AceQualifier.AccessDenied, 0, false, AccessControlListEntryPurpose.ShareAccessControlListEntry))
                           .ToArray()
                };
            }
            finally
            {
                ShareNativeMethods.NetApiBufferFree(buffer);
            }
        }

        public bool IsShare(string uri) => uri.IsShareUncPath();

        /// <summary>
        /// Where getAcl gives null, because the platform has no ACLs, the directory counts as
        /// unprotected.
        /// </summary>
        public bool IsDirectoryProtected(string uri) => GetDirectorySecurity(uri)?.IsProtected ?? false;
        #endregion

        #region File watcher
        public void RegisterFileChangedHandler(string filePathName, Action<string> onFileChanged)
        {
            // Relative paths resolve against the current directory, so register and unregister
            // must resolve to the same full path.
            var fullPathName = Path.GetFullPath(filePathName);

            lock (fileWatchers)
            {
                // The first handler for a path creates its watcher; later ones only join the list.
                if (!fileChangedHandlers.TryGetValue(fullPathName, out var handlers))
                {
                    fileChangedHandlers[fullPathName] = handlers = new List<Action<string>>();

                    // Watches the file's directory filtered to this one file name; the directory
                    // must exist when the watcher is created.
                    var fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(fullPathName), Path.GetFileName(fullPathName))
                    {
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
                    };
                    // Created and Renamed count as changes too, so a file that is recreated or
                    // renamed into place still reaches the handlers. A plain deletion is not
                    // reported.
                    fileWatcher.Changed += (sender, e) => onWatchedFileChanged(fullPathName);
                    fileWatcher.Created += (sender, e) => onWatchedFileChanged(fullPathName);
                    fileWatcher.Renamed += (sender, e) => onWatchedFileChanged(fullPathName);
                    // Events start only now, after all three handlers are attached.
                    fileWatcher.EnableRaisingEvents = true;
                    fileWatchers[fullPathName] = fileWatcher;
                }

                // The same delegate may be added twice and is then called twice per change.
                handlers.Add(onFileChanged);
            }
        }

        public void UnregisterFileChangedHandler(string filePathName, Action<string> onFileChanged)
        {
            var fullPathName = Path.GetFullPath(filePathName);

            lock (fileWatchers)
            {
                // Nothing happens when the path is unknown, the delegate is not registered, or
                // other handlers remain. List.Remove takes out one matching delegate per call.
                if (!fileChangedHandlers.TryGetValue(fullPathName, out var handlers) || !handlers.Remove(onFileChanged) || handlers.Count > 0)
                    return;

                // Once the last handler is gone, the watcher is disposed and both entries are
                // dropped.
                fileChangedHandlers.Remove(fullPathName);
                fileWatchers[fullPathName].Dispose();
                fileWatchers.Remove(fullPathName);
            }
        }

        protected override void Exit()
        {
            lock (fileWatchers)
            {
                foreach (var fileWatcher in fileWatchers.Values)
                    fileWatcher.Dispose();

                // Events still being delivered after this find no handler list in
                // onWatchedFileChanged and do nothing.
                fileWatchers.Clear();
                fileChangedHandlers.Clear();
            }

            base.Exit();
        }

        /// <summary>
        /// Runs on the watcher's event thread. One write can raise several events, so handlers may
        /// be called more than once for it.
        /// </summary>
        private void onWatchedFileChanged(string fullPathName)
        {
            Action<string>[] handlers;

            lock (fileWatchers)
            {
                if (!fileChangedHandlers.TryGetValue(fullPathName, out var registeredHandlers))
                    return;

                // The handlers are copied under the lock and called outside it, so a handler may
                // register or unregister without changing the list being walked.
                handlers = registeredHandlers.ToArray();
            }

            foreach (var handler in handlers)
            {
                // A failing handler is logged and the rest still run; the exception does not reach
                // the watcher.
                try
                {
                    handler(fullPathName);
                }
                catch (Exception exception)
                {
                    LogError($"File changed handler for {fullPathName} failed: {exception.Message}");
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// FileInfo and DirectoryInfo each return their own security type, and both are handled
        /// here as FileSystemSecurity.
        /// </summary>
        private static FileSystemSecurity getSecurity(string pathName, bool isDirectory) =>
            isDirectory ? new DirectoryInfo(pathName).GetAccessControl() : (FileSystemSecurity)new FileInfo(pathName).GetAccessControl();

        private static void setSecurity(string pathName, FileSystemSecurity security)
        {
            // The runtime type picks the writer, so an object from getSecurity goes back through
            // the matching FileInfo or DirectoryInfo call.
            if (security is DirectorySecurity directorySecurity)
                new DirectoryInfo(pathName).SetAccessControl(directorySecurity);
            else
                new FileInfo(pathName).SetAccessControl((FileSecurity)security);
        }

        private static AccessControlListData getAcl(string pathName, bool isDirectory)
        {
            FileSystemSecurity security;

            // Only PlatformNotSupportedException gives null; a missing path or denied access still
            // throws.
            try
            {
                security = getSecurity(pathName, isDirectory);
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }

            // Explicit and inherited rules are both read, with identities as SIDs. Hierarchy flags
            // put InheritanceFlags in bits 0 and 1 and PropagationFlags in bits 2 and 3. For
            // example, ContainerInherit|ObjectInherit (3) with InheritOnly (2) gives 3 | 2 << 2 =
            // 11.
            return new AccessControlListData
            {
                TechnologyId = FileSystemTechnologyId,
                OwnerAccountReference = toAccountReference(security.GetOwner(typeof(SecurityIdentifier))),
                IsProtected = security.AreAccessRulesProtected,
                Aces = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                               .Cast<FileSystemAccessRule>()
                               .Select(rule => toAccessControlListEntry(rule.IdentityReference, (int)rule.FileSystemRights, rule.AccessControlType == AccessControlType.Deny,
                                                                        (byte)((int)rule.InheritanceFlags | (int)rule.PropagationFlags << 2), rule.IsInherited,
                                                                        AccessControlListEntryPurpose.DirectAccessControlListEntry))
                               .ToArray()
            };
        }

        /// <summary>
        /// Replaces owner, protection and explicit entries by the given list; inherited entries are
        /// left to the parent.
        /// </summary>
        private static void setAcl(string pathName, bool isDirectory, AccessControlListData acl)
        {
            var security = getSecurity(pathName, isDirectory);

            if (acl.OwnerAccountReference != null)
                security.SetOwner(toIdentityReference(acl.OwnerAccountReference));

            // When protecting, the inherited rules are not kept as copies, so only the given
            // explicit entries remain; otherwise inheritance is turned on again.
            security.SetAccessRuleProtection(acl.IsProtected, false);
            // All explicit rules are removed first, so the result is exactly the given list and
            // not a merge with the old one.
            removeExplicitRules(security);

            // Inherited entries in the list are skipped, and a null list leaves no explicit
            // entries at all. AddAccessRule merges entries for the same account and flags into one
            // rule.
            foreach (var ace in acl.Aces?.Where(entry => !entry.IsInherited) ?? Enumerable.Empty<AccessControlListEntryData>())
                security.AddAccessRule(toAccessRule(ace));

            setSecurity(pathName, security);
        }

        /// <summary>
        /// Removals come first, then additions; required entries are added where they are
        /// missing, so they are present after the change. Inherited entries are not changed.
        /// </summary>
        private static void changeSecurity(string pathName, bool isDirectory, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            var security = getSecurity(pathName, isDirectory);

            if (newOwnerAccountReference != null)
                security.SetOwner(toIdentityReference(newOwnerAccountReference));

            // RemoveAccessRuleSpecific drops only a rule whose account, rights, flags and type all
            // match; a partial match is left as it is.
            foreach (var ace in removeAccessControlListEntries?.Where(entry => !entry.IsInherited) ?? Enumerable.Empty<AccessControlListEntryData>())
                security.RemoveAccessRuleSpecific(toAccessRule(ace));

            // Added and required entries go in together after the removals, so an entry that is
            // both removed and required ends up present.
            foreach (var ace in (addAccessControlListEntries ?? Array.Empty<AccessControlListEntryData>()).Concat(requiredAccessControlListEntries ?? Array.Empty<AccessControlListEntryData>()).Where(entry => !entry.IsInherited))
                security.AddAccessRule(toAccessRule(ace));

            setSecurity(pathName, security);
        }

        private static void removeExplicitRules(FileSystemSecurity security)
        {
            // Only explicit rules are listed. The list is a separate collection, so removing rules
            // from security does not disturb the loop.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                security.RemoveAccessRuleSpecific(rule);
        }

        private static AccessControlListEntryData toAccessControlListEntry(IdentityReference identity, int rights, bool isDeny, byte hierarchyFlags, bool isInherited, int purpose)
        {
            // Rights and AccessMask hold the same masked value, one signed and one unsigned, so a
            // mask with the top bit set reads negative in Rights.
            rights &= ~SynchronizeRight;

            return new AccessControlListEntryData
            {
                AccountReference = toAccountReference(identity),
                Rights = rights.ToString(),
                AccessMask = ((uint)rights).ToString(),
                AccessType = (byte)(isDeny ? AccessControlListEntryTypes.DenyType : AccessControlListEntryTypes.AllowType),
                HierarchyFlags = hierarchyFlags,
                IsInherited = isInherited,
                Purpose = purpose
            };
        }

        /// <summary>
        /// Reverses the packing in getAcl: for 11, 11 &amp; 3 = 3 gives the inheritance flags and
        /// (11 &gt;&gt; 2) &amp; 3 = 2 the propagation flags. Rights are parsed from the signed
        /// decimal string.
        /// </summary>
        private static FileSystemAccessRule toAccessRule(AccessControlListEntryData ace) =>
            new FileSystemAccessRule(toIdentityReference(ace.AccountReference), (FileSystemRights)int.Parse(ace.Rights),
                                     (InheritanceFlags)(ace.HierarchyFlags & 3), (PropagationFlags)((ace.HierarchyFlags >> 2) & 3),
                                     ace.IsDeny ? AccessControlType.Deny : AccessControlType.Allow);

        /// <summary>
        /// Accounts are kept by SID (type 1).
        /// </summary>
        private static AccountReferenceData toAccountReference(IdentityReference identity) =>
            identity == null ? null : new AccountReferenceData { Id = identity.Value, Type = 1 };

        /// <summary>
        /// Type 1 is a SID, type 0 an account name.
        /// </summary>
        private static IdentityReference toIdentityReference(AccountReferenceData accountReference)
        {
            switch (accountReference.Type)
            {
                case 1:
                    return new SecurityIdentifier(accountReference.Id);
                case 0:
                    return new NTAccount(accountReference.Id);
                default:
                    // Any other type stops the whole change before anything is written, because
                    // rules are built before setSecurity runs.
                    throw new NotSupportedAccountReferenceFormat($"Account reference type {accountReference.Type} of {accountReference.Id} is not supported for file system security.");
            }
        }
        #endregion
    }
}
