/*
 * Names of the system message bus exchange and of the routing keys that separate health messages
 * from control messages.
 */
namespace welvanix.core.framework.constants.system
{
    public static class SystemMessageBusParameters
    {
        public const string ExchangeName = "system";
        public const string HealthRoutingKey = "health";
        public const string ControlRoutingKey = "control";
    }
}
