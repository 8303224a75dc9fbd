/*
 * A handler that passes each reply on to the handler subscribed under that message's id.
 */
namespace Service.MessageBus.MessageHandlers
{
    public interface IResponseHandler : IMessageHandler
    {
        void Subscribe(string id, IMessageHandler handler);
        void UnSubscribe(string id, IMessageHandler handler);
    }
}
