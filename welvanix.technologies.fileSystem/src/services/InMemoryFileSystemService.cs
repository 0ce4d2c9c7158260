/*
 * Keeps a whole file system in memory, with folders, files and shares as flat entries in one
 * case-insensitive dictionary keyed by the normalized path from key. Hierarchy is only a matter of
 * path prefixes: listing, deleting and pushing inheritance scan every entry for the folder path
 * plus a backslash. Every write goes through WriteAllBytes, which stores the bytes and then calls
 * the handlers registered for that path; the stream from OpenWrite calls it again when it is
 * closed. ACL reads build a new ACL object holding the entries of one purpose, while security
 * changes edit the stored ACL in place.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.services;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// File system kept in memory: folders, files and shares (\\server\share entries) with their ACLs,
    /// loaded from test data. Paths are compared ignoring case and slash direction. Handlers of a file are called when it is written.
    /// </summary>
    public sealed class InMemoryFileSystemService : Service, IFileSystem, IFileWatcher
    {
        /// <summary>
        /// Holds one multicast delegate per normalized path. A value can be null after the last
        /// handler is removed, or after an unregister on a path that was never registered, so
        /// callers must invoke it with ?.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string>> fileChangedHandlers = new ConcurrentDictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry's Path equals its key. LoadContent and FileRename rewrite Path before storing
        /// the entry so that this stays true.
        /// </summary>
        private readonly ConcurrentDictionary<string, InMemoryFileSystemEntryData> entries = new ConcurrentDictionary<string, InMemoryFileSystemEntryData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decides when two access entries count as the same, both for removals and for duplicate
        /// checks in changeSecurity.
        /// </summary>
        private readonly AccessControlListEntryEqualityComparer aceComparer = new AccessControlListEntryEqualityComparer();

        /// <summary>
        /// Replaces any entry that has the same normalized path, so a later duplicate in the data
        /// wins. No parent folders are created, so the data must contain each folder it needs.
        /// Progress is reported after each entry as (done, total), for example (1, 3), (2, 3), (3,
        /// 3).
        /// </summary>
        public void LoadContent(InMemoryFileSystemEntryData[] fileSystemEntries, Action<int, int> showProgress = null)
        {
            int count = 0;
            foreach (var entry in fileSystemEntries)
            {
                entry.Path = key(entry.Path);
                entries[entry.Path] = entry;
                showProgress?.Invoke(++count, fileSystemEntries.Length);
            }
        }

        #region Directory
        /// <summary>
        /// Missing parents are created first by recursion with inheritance on. For C:\a\b, after
        /// normalization, the recursion creates C:, then C:\a, then C:\a\b, skipping any that are
        /// already present.
        /// </summary>
        public void CreateDirectory(string directoryPathName, bool inheritanceEnabled = true)
        {
            var path = key(directoryPathName);
            // An existing folder returns without any change to its ACL. A file entry at the same
            // path is not a folder, so it is overwritten below.
            if (DirectoryExists(path))
                return;
            var parent = parentOf(path);
            // Only the presence of the key is checked, so a parent that exists as a file is kept
            // as it is. parentOf returns null at a root, and that ends the recursion.
            if (parent != null && !entries.ContainsKey(parent))
                CreateDirectory(parent);
            InMemoryFileSystemEntryData parentEntry = null;
            // parentAces is null when there is no parent or the parent has no ACL, and then the
            // new folder starts with no entries. parentEntry stays null in the same cases, so the
            // owner is null too.
            var parentAces = parent != null && entries.TryGetValue(parent, out parentEntry) ? parentEntry.Acl?.Aces : null;
            // Only the parent's container-inherit entries of the direct purpose are copied, so
            // share-purpose entries never pass down. Each copy's IsInherited follows
            // inheritanceEnabled, and LastModifyTime is local time.
            entries[path] = new InMemoryFileSystemEntryData
            {
                Path = path,
                IsDirectory = true,
                LastModifyTime = DateTime.Now,
                Acl = new AccessControlListData
                {
                    TechnologyId = 2,
                    OwnerAccountReference = parentEntry?.Acl?.OwnerAccountReference,
                    IsProtected = !inheritanceEnabled,
                    // A protected folder keeps the inherited entries as explicit copies, as Windows does.
                    Aces = (parentAces ?? Array.Empty<AccessControlListEntryData>()).Where(ace => ace.IsContainerInherit && ace.Purpose == AccessControlListEntryPurpose.DirectAccessControlListEntry)
                        .Select(ace => new AccessControlListEntryData { AccountReference = ace.AccountReference, Rights = ace.Rights, AccessMask = ace.AccessMask, AccessType = ace.AccessType, HierarchyFlags = ace.HierarchyFlags, IsInherited = inheritanceEnabled })
                        .ToArray()
                }
            };
        }

        public bool DirectoryExists(string directoryPathName) => entries.TryGetValue(key(directoryPathName), out var entry) && entry.IsDirectory;

        public void DirectoryDelete(string directoryPathName, bool deleteRecursive)
        {
            // getEntry throws DirectoryNotFoundException for a missing path or for a file path.
            var path = getEntry(directoryPathName, true).Path;
            // Adding the backslash keeps C:\ab from counting as a child of C:\a. The keys are
            // collected into an array before anything is removed.
            var children = entries.Keys.Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToArray();
            // With a non-recursive delete, any descendant at all makes the call fail before
            // anything is removed.
            if (children.Length > 0 && !deleteRecursive)
                throw new IOException($"The directory is not empty: {directoryPathName}");
            // The folder itself is removed last, after all of its descendants.
            foreach (var child in children.Append(path))
                entries.TryRemove(child, out _);
        }

        /// <summary>
        /// Files are left out unless includeFiles is set. FileSize is the byte count only when
        /// includeFileSize is set, and it is 0 for folders and for files without bytes.
        /// </summary>
        public FileSystemEntryInformationData[] GetEntries(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly, bool includeFiles = false, bool includeFileSize = false) =>
            children(directoryPathName, pattern, searchOption)
                .Where(entry => includeFiles || entry.IsDirectory)
                .Select(entry => new FileSystemEntryInformationData
                {
                    PathName = entry.Path,
                    Name = nameOf(entry.Path),
                    IsFolder = entry.IsDirectory,
                    FileSize = includeFileSize ? entry.FileBytes?.Length ?? 0 : 0
                })
                .ToArray();

        public string[] GetFiles(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
            children(directoryPathName, pattern, searchOption).Where(entry => !entry.IsDirectory).Select(entry => entry.Path).ToArray();

        public string[] GetDirectories(string directoryPathName, string pattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
            children(directoryPathName, pattern, searchOption).Where(entry => entry.IsDirectory).Select(entry => entry.Path).ToArray();
        #endregion

        #region Security
        /// <summary>
        /// Returns only the direct-purpose entries; GetShareSecurity reads the share-purpose
        /// entries of the same ACL. getAcl accepts any kind of entry, so a file path also works
        /// here.
        /// </summary>
        public AccessControlListData GetDirectorySecurity(string directoryPathName) => getAcl(directoryPathName, AccessControlListEntryPurpose.DirectAccessControlListEntry);

        /// <summary>
        /// Stores the given object itself, so later changes the caller makes to it show up in the
        /// entry. The whole ACL is replaced, share-purpose entries included.
        /// </summary>
        public void SetDirectorySecurity(string directoryPathName, AccessControlListData acl) => getEntry(directoryPathName, true).Acl = acl;

        public void ChangeDirectorySecurity(string directoryPathName, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null) =>
            changeSecurity(getEntry(directoryPathName, true), newOwnerAccountReference, removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries);

        public AccessControlListData GetFileSecurity(string filePathName) => getAcl(filePathName, AccessControlListEntryPurpose.DirectAccessControlListEntry);

        public void SetFileSecurity(string filePathName, AccessControlListData acl) => getEntry(filePathName, false).Acl = acl;

        public void ChangeFileSecurity(string filePathName, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null) =>
            changeSecurity(getEntry(filePathName, false), newOwnerAccountReference, removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries);

        /// <summary>
        /// setProtectedOnly takes precedence over setInheritanceFromParent: it protects the ACL and
        /// turns every current entry, of any purpose, into an explicit one while keeping it.
        /// Inherited entries are never rebuilt from the parent here; only flags and filters change.
        /// </summary>
        public void ChangeAclInheritance(string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries)
        {
            var entry = getEntry(objectUri, null);
            // A file or folder without an ACL gets an empty one with technology id 2 before any
            // flag is set.
            var acl = entry.Acl ??= new AccessControlListData { TechnologyId = 2, Aces = Array.Empty<AccessControlListEntryData>() };
            if (setProtectedOnly)
            {
                acl.IsProtected = true;
                foreach (var ace in acl.Aces ?? Array.Empty<AccessControlListEntryData>())
                    ace.IsInherited = false;
            }
            else if (setInheritanceFromParent)
                acl.IsProtected = false;

            if (removeProtectedAceEntries && !setProtectedOnly)
                acl.Aces = acl.Aces?.Where(ace => ace.IsInherited || ace.Purpose != AccessControlListEntryPurpose.DirectAccessControlListEntry).ToArray();

            if (pushToChildren && entry.IsDirectory)
                foreach (var child in children(entry.Path, null, SearchOption.AllDirectories).Where(child => child.IsDirectory && child.Acl != null))
                {
                    child.Acl.IsProtected = false;
                    child.Acl.Aces = child.Acl.Aces?.Where(ace => ace.IsInherited).ToArray();
                }
        }
        #endregion

        #region File
        /// <summary>
        /// A file that never received bytes has size 0. A folder path throws FileNotFoundException.
        /// </summary>
        public long GetFileSize(string filePathName) => getEntry(filePathName, false).FileBytes?.Length ?? 0;

        public bool FileExists(string filePathName) => entries.TryGetValue(key(filePathName), out var entry) && !entry.IsDirectory;

        public void FileDelete(string filePathName)
        {
            // A missing path or a folder path is ignored here, whereas reads throw for both.
            if (FileExists(filePathName))
                entries.TryRemove(key(filePathName), out _);
        }

        public void FileRename(string oldFilePathName, string newFilePathName)
        {
            // The same entry object moves to the new key. An existing entry at the new path, file
            // or folder, is replaced, and handlers registered for the old path stay attached to
            // the old path.
            var entry = getEntry(oldFilePathName, false);
            entries.TryRemove(entry.Path, out _);
            entry.Path = key(newFilePathName);
            entries[entry.Path] = entry;
        }

        public byte[] ReadAllBytes(string filePathName) => getEntry(filePathName, false).FileBytes ?? Array.Empty<byte>();

        /// <summary>
        /// The bytes are always decoded as UTF-8.
        /// </summary>
        public string ReadAllText(string filePathName) => Encoding.UTF8.GetString(ReadAllBytes(filePathName));

        public void AppendAllText(string filePathName, string content) =>
            WriteAllBytes(filePathName, (FileExists(filePathName) ? ReadAllBytes(filePathName) : Array.Empty<byte>()).Concat(Encoding.UTF8.GetBytes(content)).ToArray());

        public void WriteAllText(string filePathName, string content) => WriteAllBytes(filePathName, Encoding.UTF8.GetBytes(content));

        public void WriteAllBytes(string filePathName, byte[] content)
        {
            var path = key(filePathName);
            // A missing file is created without an ACL and without checking that its folder
            // exists.
            if (!entries.TryGetValue(path, out var entry))
                entry = entries[path] = new InMemoryFileSystemEntryData { Path = path };
            entry.FileBytes = content;
            entry.LastModifyTime = DateTime.Now;
            // The lookup uses the normalized key, but handlers receive the path exactly as the
            // caller wrote it.
            if (fileChangedHandlers.TryGetValue(path, out var onFileChanged))
                onFileChanged?.Invoke(filePathName);
        }

        public void RegisterFileChangedHandler(string filePathName, Action<string> onFileChanged) =>
            fileChangedHandlers.AddOrUpdate(key(filePathName), onFileChanged, (_, handlers) => handlers + onFileChanged);

        public void UnregisterFileChangedHandler(string filePathName, Action<string> onFileChanged) =>
            fileChangedHandlers.AddOrUpdate(key(filePathName), (Action<string>)null, (_, handlers) => handlers - onFileChanged);

        /// <summary>
        /// The stream cannot be written. A missing file throws from getEntry before any stream is
        /// created.
        /// </summary>
        public Stream OpenRead(string filePathName) => new MemoryStream(ReadAllBytes(filePathName), false);

        /// <summary>
        /// The written bytes are stored when the stream is closed.
        /// </summary>
        public Stream OpenWrite(string filePathName)
        {
            // The file exists, and its handlers fire, as soon as the stream is opened. The stream
            // starts empty, so on close the old content is replaced by what was written, not
            // appended to, and the handlers fire a second time.
            WriteAllBytes(filePathName, FileExists(filePathName) ? ReadAllBytes(filePathName) : Array.Empty<byte>());
            return new InMemoryFileStream(bytes => WriteAllBytes(filePathName, bytes));
        }

        /// <summary>
        /// Works for both files and folders. The value is local time, set on creation or write, or
        /// whatever the loaded data held.
        /// </summary>
        public DateTime GetLastModifyTime(string filePathName) => getEntry(filePathName, null).LastModifyTime;
        #endregion

        #region Shares
        public FileSystemShareInformationData[] GetShares(string fileServerName)
        {
            // Only the server part of the argument is used, so a share path or a plain server name
            // both select the same server.
            var serverName = fileServerName.GetUncPathServerName();
            return entries.Values
                .Where(entry => entry.IsDirectory && entry.Path.IsShareUncPath() && entry.Path.StartsWith(@"\\") && entry.Path.GetUncPathServerName().Equals(serverName, StringComparison.OrdinalIgnoreCase))
                .Select(entry => new FileSystemShareInformationData { Uri = entry.Path, Name = entry.Path.GetUncPathShareName() })
                .ToArray();
        }

        /// <summary>
        /// Share entries are the ones of share purpose in the share folder's ACL.
        /// </summary>
        public AccessControlListData GetShareSecurity(string shareUri) =>
            IsShare(shareUri) ? getAcl(shareUri, AccessControlListEntryPurpose.ShareAccessControlListEntry) : null;

        /// <summary>
        /// Checks only the form of the path, not whether an entry exists; GetShareSecurity then
        /// throws FileNotFoundException for a share that is missing.
        /// </summary>
        public bool IsShare(string uri) => uri.IsShareUncPath();

        /// <summary>
        /// A missing path throws instead of returning false; only an entry without an ACL gives
        /// false.
        /// </summary>
        public bool IsDirectoryProtected(string uri) => GetDirectorySecurity(uri)?.IsProtected ?? false;
        #endregion

        #region Helpers
        /// <summary>
        /// Trailing backslashes are trimmed after ToNormalPath, so C:\a\ and C:\a share one key.
        /// </summary>
        private static string key(string path) => path.ToNormalPath().TrimEnd('\\');

        private static string parentOf(string path)
        {
            var index = path.LastIndexOf('\\');
            // Requiring an index above 1 keeps the two leading backslashes of a UNC path intact:
            // \\srv\share has parent \\srv, \\srv has none, C:\a has parent C:, and C: has none.
            return index > 1 ? path.Substring(0, index) : null;
        }

        /// <summary>
        /// Takes the text after the last backslash; a path without a backslash is returned whole.
        /// </summary>
        private static string nameOf(string path) => path.Substring(path.LastIndexOf('\\') + 1);

        /// <summary>
        /// A missing entry, or one of the other kind (folder or file, when isDirectory is given), throws
        /// as the file system does.
        /// </summary>
        private InMemoryFileSystemEntryData getEntry(string path, bool? isDirectory)
        {
            // With a null isDirectory any kind matches. The exception type follows the requested
            // kind, so a null kind always throws FileNotFoundException.
            if (!entries.TryGetValue(key(path), out var entry) || isDirectory.HasValue && entry.IsDirectory != isDirectory.Value)
            {
                if (isDirectory == true)
                    throw new DirectoryNotFoundException($"Could not find a part of the path '{path}'.");
                throw new FileNotFoundException($"Could not find file '{path}'.", path);
            }

            return entry;
        }

        private InMemoryFileSystemEntryData[] children(string directoryPathName, string pattern, SearchOption searchOption)
        {
            // The backslash turns the prefix into a descendants-only test. With TopDirectoryOnly,
            // a direct child has no further backslash after the prefix: under C:\a, C:\a\b passes
            // and C:\a\b\c does not.
            var path = getEntry(directoryPathName, true).Path + "\\";
            // The wildcard is matched against the entry name only, as a whole and ignoring case. *
            // and *.* become any text and ? one character, so *.* also matches names without a
            // dot, *.txt matches a.TXT, and a null pattern matches everything.
            var regex = new Regex("^" + Regex.Escape(pattern ?? "*").Replace(@"\*\.\*", ".*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            return entries.Values
                .Where(entry => entry.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase) &&
                                (searchOption == SearchOption.AllDirectories || entry.Path.IndexOf('\\', path.Length) < 0) &&
                                regex.IsMatch(nameOf(entry.Path)))
                .OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private AccessControlListData getAcl(string path, int purpose)
        {
            // getEntry accepts both files and folders here. A missing ACL gives null, and null
            // Aces stay null in the copy.
            var acl = getEntry(path, null).Acl;
            return acl == null ? null : new AccessControlListData
            {
                TechnologyId = acl.TechnologyId,
                OwnerAccountReference = acl.OwnerAccountReference,
                IsProtected = acl.IsProtected,
                ExtendedProperties = acl.ExtendedProperties,
                Aces = acl.Aces?.Where(ace => ace.Purpose == purpose).ToArray()
            };
        }

        /// <summary>
        /// Removals come first, then additions; required entries are added where they are missing.
        /// Inherited entries are not changed.
        /// </summary>
        private void changeSecurity(InMemoryFileSystemEntryData entry, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAces,
            AccessControlListEntryData[] addAces, AccessControlListEntryData[] requiredAces)
        {
            // An entry without an ACL gets an empty one, so changes on a bare entry still work.
            var acl = entry.Acl ??= new AccessControlListData { TechnologyId = 2 };
            if (newOwnerAccountReference != null)
                acl.OwnerAccountReference = newOwnerAccountReference;
            var aces = (acl.Aces ?? Array.Empty<AccessControlListEntryData>()).ToList();
            // Inherited entries given for removal are skipped, and only explicit existing entries
            // that aceComparer calls equal are removed, every match at once.
            foreach (var ace in removeAces?.Where(ace => !ace.IsInherited) ?? Enumerable.Empty<AccessControlListEntryData>())
                aces.RemoveAll(existing => !existing.IsInherited && aceComparer.Equals(existing, ace));
            // Added and required entries are treated alike and appended after the existing ones.
            // An entry that is already present, including a duplicate within the input, is added
            // only once.
            foreach (var ace in (addAces ?? Array.Empty<AccessControlListEntryData>()).Concat(requiredAces ?? Array.Empty<AccessControlListEntryData>()).Where(ace => !ace.IsInherited))
                if (!aces.Contains(ace, aceComparer))
                    aces.Add(ace);
            acl.Aces = aces.ToArray();
        }
        #endregion
    }
}
