/*
 * Maps IIS ObjectState values one-to-one onto the ExecutionState members of the same name.
 */
using welvanix.core.configuration.iis.enums;
using Microsoft.Web.Administration;

namespace welvanix.core.configuration.iis.extensions;

public static class ObjectStateExtensions
{
    public static ExecutionState ToExecutionState(this ObjectState value)
    {
        // ExecutionState.NotInstalled is never produced here, and any ObjectState value outside
        // the five listed throws ArgumentOutOfRangeException.
        return value switch
        {
            ObjectState.Starting => ExecutionState.Starting,
            ObjectState.Started => ExecutionState.Started,
            ObjectState.Stopping => ExecutionState.Stopping,
            ObjectState.Stopped => ExecutionState.Stopped,
            ObjectState.Unknown => ExecutionState.Unknown,
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
    }
}
