/*
 * Severity levels for health entries, from Error at 0 through Warning and Information to Setup at
 * 3.
 */
namespace welvanix.core.framework.constants.system
{
    public static class HealthSeverities
    {
        public const int Error = 0;
        public const int Warning = 1;
        public const int Information = 2;
        public const int Setup = 3;
    }
}
