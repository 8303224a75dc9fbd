/*
 * End-to-end tests of the yt-dlp downloader. The constructor renders a three-second 160x120 clip
 * with ffmpeg and serves it through MediaServer. It registers services rooted in a folder whose
 * name contains a space. Each test starts a download from the server URL and checks the status,
 * the reported size, the output, and that the temp folder ends up empty.
 */
using fenteVan;
using System;
using System.Globalization;
using System.IO;
using Xunit;
using YtDlp = fenteVan.YTDLPDownloader.YTDLPDownloader;

namespace Lannolio.Tests
{
    public class YtDlpDownloadTests : IDisposable
    {
        private readonly string _folder = TestMedia.NewFolder();
        private readonly MediaServer _server;
        private readonly Service.Configurations.DestinationPathConfiguration _paths;

        public YtDlpDownloadTests()
        {
            // Noise, so that the clip is large enough for yt-dlp to report its size at 0.0%.
            TestMedia.Run("ffmpeg", $"-f lavfi -i testsrc=duration=3:size=160x120,noise=alls=100:allf=t -f lavfi -i sine=duration=3 -shortest -qp 0 -preset ultrafast \"{Path.Combine(_folder, "clip.mp4")}\"");
            _server = new MediaServer(_folder);
            // A temp folder whose path holds a space.
            _paths = TestMedia.Register(Path.Combine(_folder, "out dir"));
        }

        public void Dispose()
        {
            // Resets the culture one test sets, so threads created later use the default again.
            CultureInfo.DefaultThreadCurrentCulture = null;
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private MediaItem Download(string file, string formatId, string format = "mp4", string quality = "720p")
        {
            var item = new MediaItem(new MediaItemRequest { AddonId = "a1", TrackUrl = _server.Url + file, FormatId = formatId, Format = format, Quality = quality, Title = "clip" });
            new YtDlp(item).Start();
            return item;
        }

        [Fact]
        public void DownloadsAndConvertsTheTrack()
        {
            // yt-dlp's numbers are read the same under a locale with a decimal comma.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            var item = Download("clip.mp4", "mp4");

            TestMedia.WaitUntil(item, MediaItemStatus.Completed);
            var size = new FileInfo(Path.Combine(_folder, "clip.mp4")).Length;
            // The reported size must be within 1% of the served file's length.
            Assert.InRange(item.VideoDownloadSize, size * 0.99, size * 1.01);
            var (duration, height) = TestMedia.Probe(item.OutputFile);
            Assert.InRange(duration, 2.5, 3.5);
            Assert.Equal("120", height);
            Assert.Empty(Directory.GetFiles(_paths.TempDirectory));
        }

        [Fact]
        public void FailsWithoutFormatIdOrOnAMissingTrack()
        {
            // Without a format id, the status is DownloadingFailed as soon as Start returns, with
            // no waiting.
            var item = Download("clip.mp4", null);
            Assert.Equal(MediaItemStatus.DownloadingFailed, item.Status);

            item = Download("none.mp4", "mp4");
            // The server answers 404 for this file, and the item must end in Error.
            TestMedia.WaitUntil(item, MediaItemStatus.Error);
            Assert.Empty(Directory.GetFiles(_paths.TempDirectory));
        }
    }
}
