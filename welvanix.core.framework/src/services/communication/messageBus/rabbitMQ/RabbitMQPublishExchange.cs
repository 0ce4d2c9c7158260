/*
 * Publishes byte payloads to a direct exchange over a RabbitMQ channel. When the bus wants
 * undeliverable notices, Publish sets the mandatory flag. It also stamps the message with a fresh
 * GUID id and returns that id, so a later broker return can be matched to the waiting handler.
 */
using RabbitMQ.Client;
using System;

namespace welvanix.core.framework.services.communication.messageBus.rabbitMQ
{
    internal sealed class RabbitMQPublishExchange : PublishExchange<IModel, string>
    {
        #region Constructors

        public RabbitMQPublishExchange(string exchangeName, IModel channel) : base(exchangeName, channel) { }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.ExchangeDeclare(exchangeName, ExchangeType.Direct);
        }

        #endregion Exchange Implementation

        #region PublishExchange Implementation

        public override string Publish(string key, bool mandatory, byte[] message)
        {
            // Stays null for non-mandatory publishes, so only mandatory ones return an id.
            string testString = null;
            IBasicProperties properties = null;

            if (mandatory)
            {
                testString = Guid.NewGuid().ToString();

                properties = model.CreateBasicProperties();
                properties.MessageId = testString;
            }
            // With mandatory set, RabbitMQ returns a message that no queue is bound to receive
            // instead of silently dropping it.
            model.BasicPublish(exchangeName, key ?? string.Empty, mandatory, properties, message);

            return testString;
        }

        #endregion PublishExchange Implementation
    }
}
