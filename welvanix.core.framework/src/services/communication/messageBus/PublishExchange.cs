/*
 * Extends the exchange base with an abstract Publish that sends bytes under a key and returns a
 * message id of the subclass's chosen type.
 */
namespace welvanix.core.framework.services.communication.messageBus
{
    public abstract class PublishExchange<TModel, TMessageId> : Exchange<TModel>
    {
        public abstract TMessageId Publish(string key, bool mandatory, byte[] message);

        protected PublishExchange(string exchangeName, TModel model) : base(exchangeName, model)
        {
        }
    }
}
