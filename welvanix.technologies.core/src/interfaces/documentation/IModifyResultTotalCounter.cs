/*
 * Holds settable long totals of succeeded and failed modify results.
 */
namespace welvanix.technologies.core.interfaces.documentation
{
    public interface IModifyResultTotalCounter
    {
        public long TotalSucceededCounter { get; set; }

        public long TotalFailedCounter { get; set; }
    }
}
