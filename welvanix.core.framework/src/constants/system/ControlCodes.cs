/*
 * Control message codes, spaced 100 apart: 100 for terminate and 200 for a database change.
 */
namespace welvanix.core.framework.constants.system
{
    public static class ControlCodes
    {
        public const int Terminate = 100;

        public const int DatabaseChanged = 200;
    }
}
