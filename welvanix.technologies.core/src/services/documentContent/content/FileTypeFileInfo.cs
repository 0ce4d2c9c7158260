using System.Text;

namespace welvanix.technologies.core.services.documentContent.content
{
    /// <summary>
    /// Defines a file-type info for a selected file. Contains instructions to open the file directly from a byte array
    /// </summary>
    public sealed class FileTypeFileInfo
    {
        /// <summary>
        /// Kept by reference, not copied, so later changes to the caller's array show here but not
        /// in MagicBytesAsString.
        /// </summary>
        private byte[] magicBytes;

        /// <summary>
        /// Creates a new file type instance
        /// </summary>
        /// <param name="magicBytes">The magic bytes of the file-type to open the content as a byte array</param>
        /// <param name="extension">The file type extension</param>
        /// <param name="description">The file type description</param>
        internal FileTypeFileInfo(byte[] magicBytes, string extension, string description)
        {
            MagicBytes = magicBytes;
            Extension = extension;
            Description = description;
        }

        /// <summary>
        /// Gets the magic bytes of the file-type as a byte array
        /// </summary>
        public byte[] MagicBytes
        {
            get => magicBytes;
            set
            {
                magicBytes = value;
                // A null value leaves MagicBytesAsString at its previous value.
                if (magicBytes != null)
                {
                    // ASCII decoding turns each byte above 0x7F into '?', so the string may not
                    // map back to the bytes.
                    MagicBytesAsString = Encoding.ASCII.GetString(magicBytes);
                }
            }
        }

        /// <summary>
        /// Gets the magic bytes of the file-type as a string
        /// </summary>
        public string MagicBytesAsString { get; internal set; }

        /// <summary>
        /// Gets the file type extension e.g. dll, exe
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Gets the file type description
        /// </summary>
        public string Description { get; set; }
    }
}
