using Newtonsoft.Json;

namespace Service.MessageBus.Messages
{
    public class Message<T> : MessageBase
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// Makes this message the reply to the message with the given id.
        /// </summary>
        public void PrepareResponse(string id)
        {
            Id = id;
        }
    }
}
