using System.Threading;

namespace welvanix.core.framework.data.threads
{
  /// <summary>
  /// Represents the data of a thread.
  /// </summary>
  public sealed class ThreadData
  {
    /// <summary>
    /// The thread name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The managed thread id (Same as <see cref="Thread.ManagedThreadId"/>).
    /// </summary>
    public int ManagedThreadId { get; set; }

    /// <summary>
    /// The thread state (Same as <see cref="Thread.ThreadState"/>).
    /// </summary>
    public ThreadState ThreadState { get; set; }

    /// <summary>
    /// The thread priority (Same as <see cref="Thread.Priority"/>).
    /// </summary>
    public ThreadPriority Priority { get; set; }
  }
} // end of namespace
