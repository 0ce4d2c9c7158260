using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Days on which a weekly schedule runs; it is used together with RepeatEvery.
  /// </summary>
  [PocoClass]
  public sealed class TaskWeeklyFrequencyData
  {
    ///<summary>
    /// Gets the list of days of week on which the task should be executed.
    ///</summary>
    public int[] DaysOfWeek { get; set; }
  }

} // end of namespace
