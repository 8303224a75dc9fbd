/*
 * Routes each response message to the handler subscribed under its message id, and delivers it at
 * most once: a matched handler is removed under the lock and then run outside it, and a message
 * with no match yields null.
 */
using System.Collections.Generic;
using Service.MessageBus.Messages;

namespace Service.MessageBus.MessageHandlers
{
    public class ResponseHandler : IResponseHandler
    {
        private Dictionary<string, IMessageHandler> _handlers=new Dictionary<string, IMessageHandler>();
        private object _lock = new object();

        public string Handle(MessageBase message, string messageText)
        {
            IMessageHandler messageHandler = null;
            lock (_lock)
            {
                // Lookup and removal are one locked step, so two responses with the same id cannot
                // both get the handler.
                if (_handlers.ContainsKey(message.Id))
                {
                    messageHandler = _handlers[message.Id];
                    _handlers.Remove(message.Id);
                }
            }

            if (messageHandler != null)
            {
                return messageHandler.Handle(message, messageText);
            }

            return null;
        }

        public void PostHandle(string action)
        {
        }

        public void Subscribe(string id,IMessageHandler handler)
        {
            lock (_lock)
            {
                // A repeat subscription for an id already present is ignored, and the first
                // handler stays.
                if (!_handlers.ContainsKey(id))
                {
                    _handlers[id] = handler;
                }
            }
        }

        public void UnSubscribe(string id, IMessageHandler handler)
        {
            lock (_lock)
            {
                // The handler argument is not compared, so whatever is stored under id is removed.
                if (_handlers.ContainsKey(id))
                {
                    _handlers.Remove(id);
                }
            }

        }
    }
}
