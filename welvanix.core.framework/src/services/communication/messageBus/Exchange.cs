/*
 * Base for a named exchange tied to a model object; the constructor stores both fields and then
 * calls CreateModelExchange, so an override runs before the subclass constructor's own body.
 */
using System;

namespace welvanix.core.framework.services.communication.messageBus
{
    public abstract class Exchange<TModel> : IDisposable
    {
        protected readonly TModel model;
        protected readonly string exchangeName;
        
        protected abstract void CreateModelExchange();

        protected Exchange(string exchangeName, TModel model)
        {
            this.exchangeName = exchangeName;
            this.model = model;
            
            CreateModelExchange();
        }

        public virtual void Dispose()
        {
        }
    }
}
