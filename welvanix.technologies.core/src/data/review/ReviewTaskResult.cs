/*
 * Output of a review task, holding just one modification id.
 */
namespace welvanix.technologies.core.data.review
{
    public sealed class ReviewTaskResult
    {
        public int ModificationId { get; set; }
    }
}
