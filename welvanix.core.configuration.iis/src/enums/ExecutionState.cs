/*
 * Run state of a pool or site; NotInstalled has no ObjectState counterpart.
 */
namespace welvanix.core.configuration.iis.enums
{
    public enum ExecutionState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown,
        NotInstalled
    }
}
