using Service.MessageBus.Messages;

namespace Service.MessageBus.MessageHandlers
{
    public interface IMessageHandler
    {
        /// <summary>
        /// Returns the reply text, or null when there is none.
        /// </summary>
        string Handle(MessageBase message, string messageText);
        void PostHandle(string action);
    }
}
