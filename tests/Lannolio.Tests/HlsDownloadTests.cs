/*
 * Runs MediaItemDownloaderM3U8 against HLS media served over HTTP from a folder. HlsMedia builds
 * that media once for the class with ffmpeg. Each test gets its own server and its own registered
 * folders. The tests check the chosen stream, the error statuses, and that temp files are gone
 * after completion or cancel.
 */
using fenteVan;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Lannolio.Tests
{
    /// <summary>
    /// A master playlist of two streams, 144 and 72 high, of twelve one-second segments named
    /// segment0.ts ... segment11.ts, and an audio file.
    /// </summary>
    public class HlsMedia : IDisposable
    {
        public string Folder { get; } = TestMedia.NewFolder();

        public HlsMedia()
        {
            // Width is height * 16 / 9: 256 for 144 and 128 for 72, which matches the RESOLUTION
            // values in the master playlist below.
            foreach (var height in new[] { 144, 72 })
            {
                var stream = Path.Combine(Folder, height.ToString());
                Directory.CreateDirectory(stream);
                // A keyframe every 25 frames at 25 fps lets -hls_time 1 cut the 12 seconds into
                // one-second segments, and -hls_list_size 0 keeps all of them in index.m3u8.
                TestMedia.Run("ffmpeg", $"-f lavfi -i testsrc=duration=12:size={height * 16 / 9}x{height}:rate=25 -f lavfi -i sine=duration=12 -c:v libx264 -g 25 -c:a aac -f hls -hls_time 1 -hls_list_size 0 -hls_segment_filename \"{stream}/segment%d.ts\" \"{stream}/index.m3u8\"");
            }
            // Written by hand so that the 144 stream comes first and the 72 stream last, an order
            // that PicksTheStreamByQualityElseTheLast depends on.
            File.WriteAllText(Path.Combine(Folder, "master.m3u8"), "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=200000,RESOLUTION=256x144\n144/index.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=100000,RESOLUTION=128x72\n72/index.m3u8\n");
            TestMedia.Run("ffmpeg", $"-f lavfi -i sine=frequency=880:duration=12 \"{Path.Combine(Folder, "audio.m4a")}\"");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class HlsDownloadTests : IClassFixture<HlsMedia>, IDisposable
    {
        private readonly HlsMedia _media;
        private readonly MediaServer _server;
        /// <summary>
        /// A folder per test, passed to TestMedia.Register and deleted in Dispose.
        /// </summary>
        private readonly string _folder = TestMedia.NewFolder();
        private readonly Service.Configurations.DestinationPathConfiguration _paths;

        public HlsDownloadTests(HlsMedia media)
        {
            _media = media;
            _server = new MediaServer(media.Folder);
            _paths = TestMedia.Register(_folder);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The download has already started when the pair is returned, so callers can only wait on
        /// it or act on it.
        /// </summary>
        private (MediaItem, MediaItemDownloaderM3U8) Download(string playlist, string quality = "144p")
        {
            var item = new MediaItem(new MediaItemRequest { AddonId = "a1", VideoUrl = _server.Url + playlist, Quality = quality, Format = "mp4", Title = "clip" });
            var downloader = new MediaItemDownloaderM3U8(item);
            downloader.Start();
            return (item, downloader);
        }

        [Fact]
        public void DownloadsTheWholeClipInTheStreamOfItsQuality()
        {
            var (item, _) = Download("master.m3u8");

            TestMedia.WaitUntil(item, MediaItemStatus.Completed);
            Assert.Equal(100, item.Progress);
            var (duration, height) = TestMedia.Probe(item.OutputFile);
            // Half a second either way leaves slack around the 12-second source.
            Assert.InRange(duration, 11.5, 12.5);
            // Height 144 shows that the stream matching "144p" was used, not the last one.
            Assert.Equal("144", height);
            Assert.Empty(Directory.GetFiles(_paths.TempDirectory));
        }

        [Fact]
        public void PicksTheStreamByQualityElseTheLast()
        {
            // This download of a missing playlist only supplies a downloader whose parser is
            // called below.
            var (_, downloader) = Download("none.m3u8");
            var master = File.ReadAllText(Path.Combine(_media.Folder, "master.m3u8"));

            Assert.Equal("144/index.m3u8", downloader.GetMasterURLFromM3U8(master));
            // No stream is 144 high, so the last stream is chosen.
            Assert.Equal("72/index.m3u8", downloader.GetMasterURLFromM3U8(master.Replace("RESOLUTION=256x144", "RESOLUTION=256x100")));
            Assert.Equal("72/index.m3u8", downloader.GetMasterURLFromM3U8(master.Replace(",RESOLUTION=256x144", "").Replace(",RESOLUTION=128x72", "")));
            // A media playlist has no streams, which gives an empty string.
            Assert.Equal("", downloader.GetMasterURLFromM3U8(File.ReadAllText(Path.Combine(_media.Folder, "72", "index.m3u8"))));
        }

        [Fact]
        public void MissingPlaylistGivesError404AndMissingSegmentsError403()
        {
            var (item, _) = Download("none.m3u8");

            TestMedia.WaitUntil(item, MediaItemStatus.Error404);

            // More failing segments than download slots.
            File.WriteAllText(Path.Combine(_media.Folder, "gone.m3u8"), File.ReadAllText(Path.Combine(_media.Folder, "144", "index.m3u8")).Replace("segment", "gone/segment"));
            (item, _) = Download("gone.m3u8");
            // gone.m3u8 keeps the playlist but points its segments at gone/, which does not exist,
            // so the segment requests fail.
            TestMedia.WaitUntil(item, MediaItemStatus.Error403);
        }

        [Fact]
        public void CancelRemovesTheTempFiles()
        {
            // Slows the server so that the download is still running when Cancel arrives.
            _server.Delay = 300;
            var (item, downloader) = Download("master.m3u8");
            // Waits for some progress so that Cancel lands mid-download.
            while (item.Progress == 0)
            {
                Thread.Sleep(50);
            }

            downloader.Cancel();

            // Gives the cancellation time to finish before the status and the temp folder are
            // checked.
            Thread.Sleep(1000);
            Assert.Equal(MediaItemStatus.Canceled, item.Status);
            Assert.Empty(Directory.GetFiles(_paths.TempDirectory));
        }
    }
}
