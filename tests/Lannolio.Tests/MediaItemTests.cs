/*
 * Checks in one test the MediaItem rules that downloads depend on: which statuses count as
 * failures, how TotalMediaTime is derived, and how the output file name is built.
 */
using fenteVan;
using System.IO;
using Xunit;

namespace Lannolio.Tests
{
    public class MediaItemTests
    {
        [Fact]
        public void RulesThatDownloadsRestOn()
        {
            var item = new MediaItem(new MediaItemRequest());
            Assert.Equal(MediaItemStatus.InQueue, item.Status);
            foreach (var status in new[] { MediaItemStatus.InQueue, MediaItemStatus.Downloading, MediaItemStatus.Paused, MediaItemStatus.Processing, MediaItemStatus.Completed, MediaItemStatus.Canceled })
            {
                item.Status = status;
                Assert.False(item.IsFailed());
            }
            foreach (var status in new[] { MediaItemStatus.DownloadingFailed, MediaItemStatus.ProcessingFailed, MediaItemStatus.Error, MediaItemStatus.Error403, MediaItemStatus.Error404, MediaItemStatus.Timeout, MediaItemStatus.TooManyRetried })
            {
                item.Status = status;
                Assert.True(item.IsFailed());
            }

            // With no times in the request, TotalMediaTime is 0.
            item.PrepareProcessingArgs();
            Assert.Equal(0, item.TotalMediaTime);
            item.MediaRequest.MediaTime = "01:02:03";
            item.PrepareProcessingArgs();
            Assert.Equal(3723, item.TotalMediaTime);
            // With both bounds set, MediaTime is ignored: 00:01:45 is 105 seconds, and 105 - 30
            // gives 75.
            item.MediaRequest.StartTime = "30";
            item.MediaRequest.EndTime = "00:01:45";
            item.PrepareProcessingArgs();
            Assert.Equal(75, item.TotalMediaTime);

            var folder = TestMedia.NewFolder();
            // ResolveOutputFileName resolves the download folder from IoCContainer, so one has to
            // be registered first.
            var paths = TestMedia.Register(folder);
            item.MediaRequest.Title = "a/b";
            item.MediaRequest.Format = "mp4";
            item.ResolveOutputFileName();
            Assert.Equal(Path.Combine(paths.DownloadDirectory, "a_b.mp4"), item.OutputFile);
            // An existing file alone does not change the name; only AvoidFilenameCollision does.
            File.WriteAllText(item.OutputFile, "");
            item.ResolveOutputFileName();
            Assert.Equal(Path.Combine(paths.DownloadDirectory, "a_b.mp4"), item.OutputFile);
            item.MediaRequest.AvoidFilenameCollision = true;
            item.ResolveOutputFileName();
            Assert.Equal(Path.Combine(paths.DownloadDirectory, "a_b (1).mp4"), item.OutputFile);
            // With a_b.mp4 and a_b (1).mp4 both present, the next free name is a_b (2).mp4.
            File.WriteAllText(item.OutputFile, "");
            item.ResolveOutputFileName();
            Assert.Equal(Path.Combine(paths.DownloadDirectory, "a_b (2).mp4"), item.OutputFile);
            Directory.Delete(folder, true);
        }
    }
}
