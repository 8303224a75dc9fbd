/*
 * Tests VideoGetInfoHandler against a clip served over HTTP, and ResponseHandler's routing of
 * replies by id. The get-info reply is JSON whose data.message is itself a JSON string of the
 * video's details, so it is parsed twice.
 */
using Newtonsoft.Json.Linq;
using Service.MessageBus.Messages;
using Service.MessageBus.MessageHandlers;
using System.IO;
using Xunit;

namespace Lannolio.Tests
{
    public class MessageTests
    {
        [Fact]
        public void GetInfoRepliesWithTheVideosJson()
        {
            var folder = TestMedia.NewFolder();
            TestMedia.Register(folder);
            // A two-second test clip with audio; -shortest ends it with the shorter of the two
            // inputs.
            TestMedia.Run("ffmpeg", $"-f lavfi -i testsrc=duration=2:size=160x120 -f lavfi -i sine=duration=2 -shortest \"{Path.Combine(folder, "clip.mp4")}\"");
            var handler = new VideoGetInfoHandler();
            using (var server = new MediaServer(folder))
            {
                // The URL travels inside the message text's data, which the handler receives
                // alongside the parsed MessageBase.
                var line = "{\"id\":\"7\",\"action\":\"video.get-info\",\"data\":{\"url\":\"" + server.Url + "clip.mp4\"}}";
                var reply = JObject.Parse(handler.Handle(new MessageBase { Id = "7" }, line));

                Assert.Equal("7", (string)reply["id"]);
                Assert.Equal(0, (int)reply["data"]["code"]);
                var video = JObject.Parse((string)reply["data"]["message"]);
                // clip.mp4 is expected to get the id "clip".
                Assert.Equal("clip", (string)video["id"]);
                Assert.Equal(server.Url + "clip.mp4", (string)video["url"]);

                // Asked for subtitles, the JSON holds an object in an object mid-line.
                File.WriteAllText(Path.Combine(folder, "subs.m3u8"), "#EXTM3U\n#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"s\",NAME=\"English\",LANGUAGE=\"en\",URI=\"en.m3u8\"\n#EXT-X-STREAM-INF:BANDWIDTH=100000,SUBTITLES=\"s\"\nclip.m3u8\n");
                // The write-subs parameter asks for subtitles, so the reply must list the English
                // track under requested_subtitles.
                line = "{\"id\":\"9\",\"action\":\"video.get-info\",\"data\":{\"url\":\"" + server.Url + "subs.m3u8\",\"params\":[\"write-subs\"]}}";
                reply = JObject.Parse(handler.Handle(new MessageBase { Id = "9" }, line));
                video = JObject.Parse((string)reply["data"]["message"]);
                Assert.Equal("vtt", (string)video["requested_subtitles"]["en"]["ext"]);
            }

            // A data object with no url gives code -1 and a message instead of an exception.
            var missing = JObject.Parse(handler.Handle(new MessageBase { Id = "8" }, "{\"id\":\"8\",\"data\":{}}"));
            Assert.Equal(-1, (int)missing["data"]["code"]);
            Assert.Equal("URL is missing.", (string)missing["data"]["message"]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ResponseHandlerHandsAReplyToItsSubscriberOnce()
        {
            var responses = new ResponseHandler();
            var handler = new EchoHandler();
            // One handler is subscribed under two ids, and id 2 is withdrawn before any reply.
            responses.Subscribe("1", handler);
            responses.Subscribe("2", handler);
            responses.UnSubscribe("2", handler);

            // The subscriber's return value is passed back as the reply.
            Assert.Equal("reply to 1", responses.Handle(new MessageBase { Id = "1" }, "reply"));
            // A second reply for id 1 gets null, so a subscription serves a single reply.
            Assert.Null(responses.Handle(new MessageBase { Id = "1" }, "reply"));
            // An unsubscribed id and an id never subscribed both give null.
            Assert.Null(responses.Handle(new MessageBase { Id = "2" }, "reply"));
            Assert.Null(responses.Handle(new MessageBase { Id = "3" }, "reply"));
        }

        /// <summary>
        /// Echoes the text and the id so the test can see which message reached it.
        /// </summary>
        private class EchoHandler : IMessageHandler
        {
            public string Handle(MessageBase message, string messageText)
            {
                return messageText + " to " + message.Id;
            }

            public void PostHandle(string action)
            {
            }
        }
    }
}
