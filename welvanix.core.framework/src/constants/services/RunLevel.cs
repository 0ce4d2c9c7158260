/*
 * Ordered lifecycle stages of a service, numbered 0 to 11 with None as -1, so stages can be
 * compared by their numeric value.
 */
namespace welvanix.core.framework.constants.services
{
    public enum RunLevel
    {
        None = -1,

        Configure = 0,
        Load = Configure + 1,
        Instantiate = Load + 1,
        Register = Instantiate + 1,
        Initialize = Register + 1,
        Startup = Initialize + 1,
        Activate = Startup + 1,

        /// <summary>
        /// Run is 7; the stages below it bring a service up and the stages above it take it down.
        /// </summary>
        Run = Activate + 1,

        Deactivate = Run + 1,
        Shutdown = Deactivate + 1,
        Exit = Shutdown + 1,
        Terminate = Exit + 1,
    }
}
