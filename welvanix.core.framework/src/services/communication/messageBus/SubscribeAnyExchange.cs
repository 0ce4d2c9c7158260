/*
 * Base class for subscriptions whose queues are shared per key rather than per instance. It only
 * keeps receiveExclusive, so that each Bind in a derived class can apply it when starting a broker
 * consumer.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;

namespace welvanix.core.framework.services.communication.messageBus
{
    public abstract class SubscribeAnyExchange<TModel> : SubscribeExchange<TModel>
    {
        #region Instance Variables

        /// <summary>
        /// Used by derived Bind calls, which start their consumers after construction, unlike
        /// SubscribeAllExchange.
        /// </summary>
        protected readonly bool receiveExclusive;

        #endregion Instance Variables

        #region Constructors

        protected SubscribeAnyExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, TModel model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool)
                                        : base(exchangeName, hostName, processId, model, currentMessage, objectSerializer, threadPool)
        {
            this.receiveExclusive = receiveExclusive;
        }

        #endregion Constructors
    }
}
