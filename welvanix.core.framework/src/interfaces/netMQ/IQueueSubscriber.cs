/*
 * Describes a disposable subscription handle carrying a queue name and client subscriber id, with
 * an Unsubscribe call.
 */
namespace welvanix.core.framework.interfaces.netMQ
{
   public interface IQueueSubscriber : System.IDisposable
   {
      string QueueName { get; }
      int ClientSubscriberId { get; }
      void Unsubscribe();
   }
}
