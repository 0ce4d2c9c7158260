using System;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.interfaces.netMQ;

namespace welvanix.core.framework.services.communication.messageBus.netMQ
{
    internal sealed class NetMQPublishExchange : PublishExchange<INetMQ, long>
    {
        private readonly Action<long, int> notifyAction;

        #region Constructors

        public NetMQPublishExchange(string exchangeName, INetMQ model, Action<long, int> notifyAction) : base(exchangeName, model)
        {
            this.notifyAction = notifyAction;
        }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.CreateExchange(exchangeName, false);
        }

        #endregion Exchange Implementation

        #region PublishExchange Implementation

        /// <summary>
        /// Returns the client message id; with mandatory set the broker reports delivery, so a
        /// message no queue takes comes back through the notify action.
        /// </summary>
        public override long Publish(string key, bool mandatory, byte[] message)
        {
            return model.Publish(exchangeName, key ?? string.Empty, message, mandatory ? NotifyFlags.Delivered : NotifyFlags.None, mandatory ? notifyAction : null);
        }

        #endregion PublishExchange Implementation
    }
}
