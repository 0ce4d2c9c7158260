/*
 * Holds the broker constant KeepAliveSeconds, set to 30.
 */
namespace welvanix.core.framework.services.netMQ.broker
{
   public static class NetMQBrokerConstants
   {
      public const int KeepAliveSeconds = 30;
   }
}
