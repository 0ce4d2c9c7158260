/*
 * Output of a manage task, holding just one modification id.
 */
namespace welvanix.technologies.core.data.modification
{
    public sealed class ManageTaskResult
    {
        public int ModificationId { get; set; }
    }
}
