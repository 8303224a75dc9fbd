/*
 * The JSON fields each message carries: id pairs a reply with its request, and action names what
 * to do.
 */
using Newtonsoft.Json;

namespace Service.MessageBus.Messages
{
    public class MessageBase
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("action")]
        public string Action { get; set; }
    }
}
