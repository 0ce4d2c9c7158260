/*
 * Component health states, numbered like HealthSeverities but with Ok in place of Information.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.system
{
    [PocoClass]
    public static class HealthStates
    {
        public const int Error = 0;
        public const int Warning = 1;
        public const int Ok = 2;
        public const int Setup = 3;
    }
}
