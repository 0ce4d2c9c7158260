/*
 * Reads text files through the file system abstraction, optionally checks their signature, and
 * turns JSON content into objects. Serialization and certificate checks come from features
 * resolved through the ServiceManager. JSON content passes through ToJsonString before
 * deserializing, so comments and backslash-continued lines in the file are handled.
 */
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using System;
using System.IO;

namespace welvanix.core.framework.extensions
{
    public static class FileSystemExtension
    {
        public static T ReadJsonFile<T>(this IFileSystem fileSystem, ServiceManager serviceManager, string filePathName, bool includeTypeInformation = false)
        {
            string fileContent = fileSystem.ReadAllText(filePathName);
            return serviceManager.GetFeature<IObjectSerializer>().Deserialize<T>(fileContent.ToJsonString(), includeTypeInformation);
        }

        public static T ReadSignedJsonFile<T>(this IFileSystem fileSystem, ServiceManager serviceManager, string filePathName, bool includeTypeInformation = false)
        {
            string fileContent = fileSystem.ReadAllText(filePathName);
            // The signature is skipped only when both unit testing and AcceptUnsignedFiles are
            // set. It is checked on the raw file text, before comment stripping.
            if (!Diagnostic.IsUnitTesting || !Diagnostic.AcceptUnsignedFiles)
            {
                if (!serviceManager.GetFeature<ICertificates>().VerifySignedDocumentContent(fileContent, 3))
                    throw new FileLoadException("Hash differences indicates corrupt content in file " + filePathName);
            }
            return serviceManager.GetFeature<IObjectSerializer>().Deserialize<T>(fileContent.ToJsonString(), includeTypeInformation);
        }

        /// <summary>
        /// Returns the raw text without JSON cleanup. With withHashCheck, the expected hash is read
        /// as base64 from a companion file named filePathName plus ".#", which must exist and must
        /// decode.
        /// </summary>
        public static string ReadSignedFile(this IFileSystem fileSystem, ServiceManager serviceManager, string filePathName, bool withHashCheck = false)
        {
            string fileContent = fileSystem.ReadAllText(filePathName);
            if (withHashCheck)
            {
                byte[] hash = Convert.FromBase64String(fileSystem.ReadAllText(filePathName + ".#"));
                if (!Diagnostic.IsUnitTesting || !Diagnostic.AcceptUnsignedFiles)
                {
                    // A verification failure is raised as FileLoadException rather than returning
                    // the content.
                    if (!serviceManager.GetFeature<ICertificates>().VerifySignedText(fileContent, hash, 3))
                        throw new FileLoadException("Hash differences indicates corrupt content in file " + filePathName);
                }
            }
            return fileContent;
        }
    }
}
