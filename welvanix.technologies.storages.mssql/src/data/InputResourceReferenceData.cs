/*
 * Holds a resource reference: an InputId with its claim, Uri and UriHash byte array.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputResourceReferenceData
    {
        public int InputId { get; set; }
        public int ClaimId { get; set; }
        public string Uri { get; set; }
        public byte[] UriHash { get; set; }
    }
}
