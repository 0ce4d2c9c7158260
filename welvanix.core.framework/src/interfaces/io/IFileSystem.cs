/*
 * Feature contract for file system work: directories, files, their access control lists, ACL
 * inheritance and shares. All paths are strings, and security changes use AccessControlListData
 * and AccountReferenceData.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.io
{
    public interface IFileSystem : IFeature
    {
        #region Directory
        void CreateDirectory(string directoryPathName, bool inheritanceEnabled = true);
        bool DirectoryExists(string directoryPathName);
        void DirectoryDelete(string directoryPathName, bool deleteRecursive);

        /// <summary>
        /// Unlike GetFiles and GetDirectories, this returns entry data objects. By default it
        /// searches only the top directory and includes neither files nor file sizes.
        /// </summary>
        FileSystemEntryInformationData[] GetEntries(string directoryPathName, string pattern = null, System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly, bool includeFiles = false, bool includeFileSize = false);
        /// <summary>
        /// Returns path strings; SearchOption.AllDirectories also searches subdirectories.
        /// </summary>
        string[] GetFiles(string directoryPathName, string pattern = null, System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly);
        string[] GetDirectories(string directoryPathName, string pattern = null, System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly);
        #endregion



        #region Directory security
        AccessControlListData GetDirectorySecurity(string directoryPathName);
        void SetDirectorySecurity(string directoryPathName, AccessControlListData acl);
        /// <summary>
        /// Takes an optional new owner, entries to remove and entries to add, plus an optional set
        /// of required entries; ChangeFileSecurity has the same shape for files.
        /// </summary>
        void ChangeDirectorySecurity(string directoryPathName, AccountReferenceData newOwnerAccountReference, AccessControlListEntryData[] removeAccessControlListEntries,
            AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null);
        #endregion
        
        
        #region File
        long GetFileSize(string filePathName);

        bool FileExists(string filePathName);
        void FileDelete(string filePathName);
        void FileRename(string oldFilePathName, string newFilePathName);

        /// <summary>
        /// ReadAllBytes and ReadAllText load the whole file into memory, while OpenRead returns a
        /// Stream.
        /// </summary>
        byte[] ReadAllBytes(string filePathName);
        string ReadAllText(string filePathName);

        void AppendAllText(string filePathName, string content);

        void WriteAllText(string filePathName, string content);
        void WriteAllBytes(string filePathName, byte[] content);

        /// <summary>
        /// Stream is IDisposable, so the caller disposes the streams returned by OpenRead and
        /// OpenWrite.
        /// </summary>
        System.IO.Stream OpenRead(string filePathName);
        System.IO.Stream OpenWrite(string filePathName);

        System.DateTime GetLastModifyTime(string filePathName);
        #endregion

 
 
        #region File Security
        AccessControlListData GetFileSecurity(string filePathName);
        void SetFileSecurity(string filePathName, AccessControlListData acl);
        /// <summary>
        /// Same parameters as ChangeDirectorySecurity, applied to a file.
        /// </summary>
        void ChangeFileSecurity(string filePathName, AccountReferenceData newOwnerAccountReference,
            AccessControlListEntryData[] removeAccessControlListEntries, AccessControlListEntryData[] addAccessControlListEntries, AccessControlListEntryData[] requiredAccessControlListEntries = null);
        #endregion

        #region Acl inheritance
        /// <summary>
        /// Takes an object URI rather than a file path, with four independent flags.
        /// </summary>
        void ChangeAclInheritance(string objectUri, bool setProtectedOnly, bool setInheritanceFromParent, bool pushToChildren, bool removeProtectedAceEntries);
        #endregion

        #region Shares
        /// <summary>
        /// Lists the shares of the named file server.
        /// </summary>
        FileSystemShareInformationData[] GetShares(string fileServerName);
        AccessControlListData GetShareSecurity(string shareUri);

        /// <summary>
        /// IsShare and IsDirectoryProtected take a URI, like GetShareSecurity and
        /// ChangeAclInheritance.
        /// </summary>
        bool IsShare(string uri);
        bool IsDirectoryProtected(string uri);
        #endregion
    }
}
