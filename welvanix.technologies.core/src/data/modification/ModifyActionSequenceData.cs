/*
 * A sequence of modify action ids bound to one site, naming the sequences it requires.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyActionSequenceData
    {
        public Guid Id { get; set; }
        public int SiteId { get; set; }
        public Guid[] ModifyActionIds { get; set; }
        public Guid[] RequiredSequenceIds { get; set; }
    }
}
