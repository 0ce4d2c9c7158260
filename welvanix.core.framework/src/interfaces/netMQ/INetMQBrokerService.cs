/*
 * Exposes a NetMQBroker instance through an IFeature-derived service contract.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.netMQ.broker;

namespace welvanix.core.framework.interfaces.netMQ
{
   public interface INetMQBrokerService : IFeature
   {
      NetMQBroker NetMQBroker { get; }
   }
}
