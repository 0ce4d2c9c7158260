/*
 * Holds one comment: its id, the author's user id, a media type code, the text and a timestamp.
 */
using welvanix.core.framework.attributes;
using System;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class CommentData
    {
        public long CommentId { get; set; }
        public int AuthorUserId { get; set; }
        public int CommentMediaType { get; set; }
        public string Comment { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
