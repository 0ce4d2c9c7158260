using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extended string manipulation methods.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        ///     Determines whether a string contains another string.
        /// </summary>
        /// <param name="source">
        ///    The source string.
        /// </param>
        /// <param name="value">
        ///    The string to seek.
        /// </param>
        /// <param name="comparisonType">
        ///     One of the enumeration values that specifies the rules to use in the comparison.
        /// </param>
        /// <returns>
        ///    True if the value parameter occurs within this string, or if value is the empty string (""); 
        ///    otherwise, false.
        /// </returns>
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source?.IndexOf(value, comparisonType) >= 0;
        }

        /// <summary>
        ///     Compresses a string into a buffer.
        /// </summary>
        /// <param name="text">
        ///     The string to compress.
        /// </param>
        /// <param name="encoding">
        ///     The encoding to use. Default is <see cref="Encoding.Unicode"/>.
        /// </param>
        /// <returns>
        ///     The compressed buffer.
        /// </returns>
        public static byte[] Compress(this string text, Encoding encoding = null)
        {
            using (var memory = new MemoryStream())
            {
                using (var compress = new GZipStream(memory, CompressionMode.Compress))
                {
                    var writeBuffer = (encoding ?? Encoding.Unicode).GetBytes(text);
                    compress.Write(writeBuffer, 0, writeBuffer.Length);
                    compress.Close();
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        ///     Decompresses a buffer into a string.
        /// </summary>
        /// <param name="bytes">
        ///     The bytes to decompress.
        /// </param>
        /// <param name="encoding">
        ///     The encoding to use. Default is <see cref="Encoding.Unicode"/>.
        /// </param>
        /// <returns>
        ///     The decompressed string.
        /// </returns>
        public static string Decompress(this byte[] bytes, Encoding encoding = null)
        {
            var readBuffer = new byte[65536];

            using (var memoryStream = new MemoryStream(bytes))
            {
                using (var composedStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        // Copy the decompressed buffer
                        int read;
                        do
                        {
                            read = composedStream.Read(readBuffer, 0, readBuffer.Length);
                            if (read > 0)
                                resultStream.Write(readBuffer, 0, read);
                        } while (read > 0);

                        resultStream.Flush();
                        return (encoding ?? Encoding.Unicode).GetString(resultStream.ToArray());
                    }
                }
            }
        }
    }
}
