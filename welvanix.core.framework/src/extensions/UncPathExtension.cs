using System;
using System.Linq;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///    Provides utility methods for IO access with UNC paths.
    /// </summary>
    public static class UncPathExtension
    {
        /// <summary>
        ///     A flag if the long path names are supported (NET 4.8 and above).
        /// </summary>
        private static readonly bool IsLongPathSupported;

        /// <summary>
        ///     Initializes the <see cref="UncPathExtension"/> class.
        /// </summary>
        static UncPathExtension()
        {
            // If the framework name cannot be read or parsed, IsLongPathSupported stays false and
            // ToLongPath returns every path unchanged.
            try
            {
                var domainFramework =
                    new System.Runtime.Versioning.FrameworkName(AppDomain.CurrentDomain.SetupInformation
                        .TargetFrameworkName);
                // For example, 4.7.2 gives false, while 4.8 and 5.0 give true.
                IsLongPathSupported = domainFramework.Version.Major > 4 ||
                                      domainFramework.Version.Major == 4 && domainFramework.Version.Minor >= 8;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        ///     Converts an UNC path into a long path.
        /// </summary>
        /// <param name="path">
        ///     The path to convert.
        /// </param>
        /// <returns>
        ///     The converted path.
        /// </returns>
        public static string ToLongPath(this string path)
        {
            // Null and paths of 250 characters or fewer are returned as they are.
            if (path == null || path.Length <= 250)
                return path;
            if (!IsLongPathSupported || string.IsNullOrEmpty(path))
                return path;

            // Slashes become backslashes before any check, so converted results use backslashes
            // only.
            path = path.Replace("/", "\\");
            // A path that already carries the prefix is returned, so it is never prefixed twice.
            if (path.Contains(@"\\?\"))
                return path;
            // Any colon marks a drive path: "C:\a" becomes "\\?\C:\a".
            if (path.Contains(":"))
            {
                path = @"\\?\" + path;
                return path;
            }

            if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace(@"\\",@"\\?\unc\");
                return path;
            }

            // Relative paths get no prefix.
            return path;
        }

        /// <summary>
        ///     Converts an UNC path into a normal path.
        /// </summary>
        /// <param name="path">
        ///     The path to convert.
        /// </param>
        /// <returns>
        ///     The converted path.
        /// </returns>
        public static string ToNormalPath(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            path = path.Replace("/", "\\");
            // Paths without the prefix are returned with only the slash conversion.
            if (!path.Contains(@"\\?\"))
                return path;
            if (path.Contains(":"))
            {
                // For example, "\\?\C:\a" becomes "C:\a".
                path = path.Replace(@"\\?\", "");
                return path;
            }

            if (path.StartsWith(@"\\?\unc\", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace(@"\\?\unc\", @"\\");
                return path;
            }

            return path;
        }

        /// <summary>
        ///     Extracts the file server name from an UNC path.
        /// </summary>
        /// <param name="path">
        ///     The UNC path to analyze.
        /// </param>
        /// <returns>
        ///     The first segment of the path, which is the name of the file server.
        /// </returns>
        public static string GetUncPathServerName(this string path)
        {
            path = path.ToNormalPath();
            // For example, "\\srv\share\x" gives "srv". A null path, or one with no segment,
            // throws.
            return path.ToNormalPath().Split(new[]{'\\'}, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        /// <summary>
        ///     Extracts the share name from an UNC path.
        /// </summary>
        /// <param name="path">
        ///     The UNC path to analyze.
        /// </param>
        /// <returns>
        ///     The second segment of the path, which is the name of the share.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///     The path has less than two segments.
        /// </exception>
        public static string GetUncPathShareName(this string path)
        {
            path = path.ToNormalPath();
            var segments = path.ToNormalPath().Split(new[]{'\\'}, StringSplitOptions.RemoveEmptyEntries);
            // For example, "\\srv" has one segment and throws, while "\\srv\share\x" gives
            // "share".
            if (segments.Length < 2)
                throw new ArgumentException("wrong share uri format");
            return segments[1];
        }

        /// <summary>
        ///     Determines if a given path is a UNC path of a file server that contains no additional segments.
        /// </summary>
        /// <param name="path">
        ///     The UNC path to analyze.
        /// </param>
        /// <returns>
        ///     The path is a UNC file server path that contains no additional segments.
        /// </returns>
        public static bool IsFileServerUncPath(this string path)
        {
            return path.StartsWith(@"\\", StringComparison.Ordinal) &&
                   path.IndexOf('\\', 2) < 0 ||
                   path.ToNormalPath().StartsWith(@"\\", StringComparison.Ordinal) &&
                   path.ToNormalPath().IndexOf('\\', 2) < 0;
        }

        /// <summary>
        ///     Determines if a given path is a UNC share path that contains no additional segments.
        /// </summary>
        /// <param name="path">
        ///     The UNC path to analyze.
        /// </param>
        /// <returns>
        ///     The path is UNC share path that contains no additional segments.
        /// </returns>
        public static bool IsShareUncPath(this string path)
        {
            return path.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries).Length == 2 && !path.Contains(":") ||
                   path.ToNormalPath().Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries).Length == 2 && !path.ToNormalPath().Contains(":");
        }
    }
}
