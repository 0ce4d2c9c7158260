/*
 * Input of a manage task: the modify actions to handle, a pipeline id and a user id.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ManageTaskParameter
    {
        public ModifyActionData[] Actions { get; set; }
        public Guid PipelineId { get; set; }
        public int UserId { get; set; }
    }
}
