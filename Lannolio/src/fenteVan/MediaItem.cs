/*
 * Holds one requested download and its changing state: status, progress, sizes, time left and
 * output path. ResolveOutputFileName builds the output path from the registered download folder,
 * the title and the format. PrepareProcessingArgs turns the request's time strings into seconds
 * through ToSeconds. Both methods read MediaRequest as it stands when they are called.
 */
using Lannolio;
using Service.Configurations;
using Service.Helpers;
using System;
using System.Globalization;
using System.IO;

namespace fenteVan
{
    public class MediaItem
    {
        public MediaItem(MediaItemRequest mediaRequest)
        {
            MediaRequest = mediaRequest;
        }

        /// <summary>
        /// A new GUID per instance; it also names the output file when the request has no title.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString();
        public MediaItemRequest MediaRequest { get; }
        public MediaItemStatus Status { get; set; } = MediaItemStatus.InQueue;
        public int Progress { get; set; }
        /// <summary>
        /// Seconds of media that the output will hold.
        /// </summary>
        public float TotalMediaTime { get; set; }
        public string OutputFile { get; set; }
        public string DownloadProgressType { get; set; }
        public long VideoDownloadSize { get; set; }
        public long AudioDownloadSize { get; set; }
        public float TotalDownloadTimeLeft { get; set; }

        /// <summary>
        /// Only the seven error statuses count as failures; InQueue through Canceled, cancellation
        /// included, do not.
        /// </summary>
        public bool IsFailed()
        {
            switch (Status)
            {
                case MediaItemStatus.DownloadingFailed:
                case MediaItemStatus.ProcessingFailed:
                case MediaItemStatus.Error:
                case MediaItemStatus.Error403:
                case MediaItemStatus.Error404:
                case MediaItemStatus.Timeout:
                case MediaItemStatus.TooManyRetried:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets OutputFile to the download folder / Title.Format; with AvoidFilenameCollision,
        /// " (1)", " (2)", ... go before the extension while that file is already there.
        /// </summary>
        public void ResolveOutputFileName()
        {
            // Throws InvalidOperationException if no IDestinationPathConfiguration has been
            // registered.
            var folder = IoCContainer.IoC.Resolve<IDestinationPathConfiguration>().DownloadDirectory;
            Directory.CreateDirectory(folder);

            var title = MediaRequest.Title ?? ID;
            // Each character that is invalid in a file name becomes '_', so the title "a/b" gives
            // "a_b".
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                title = title.Replace(c, '_');
            }

            // A null Format still yields "." here, which gives a name ending in a dot.
            var extension = "." + MediaRequest.Format;
            OutputFile = Path.Combine(folder, title + extension);
            // Without AvoidFilenameCollision the plain name is kept even when that file exists.
            // With it, if a_b.mp4 and a_b (1).mp4 both exist, the loop settles on a_b (2).mp4.
            for (var i = 1; MediaRequest.AvoidFilenameCollision && File.Exists(OutputFile); i++)
            {
                OutputFile = Path.Combine(folder, $"{title} ({i}){extension}");
            }
        }

        /// <summary>
        /// TotalMediaTime is EndTime - StartTime when both are given, else MediaTime, else 0.
        /// </summary>
        public void PrepareProcessingArgs()
        {
            // Both bounds are needed; with only one of them, MediaTime is used. StartTime "30" and
            // EndTime "00:01:45" give 105 - 30 = 75.
            if (!string.IsNullOrEmpty(MediaRequest.StartTime) && !string.IsNullOrEmpty(MediaRequest.EndTime))
            {
                TotalMediaTime = ToSeconds(MediaRequest.EndTime) - ToSeconds(MediaRequest.StartTime);
            }
            else
            {
                TotalMediaTime = ToSeconds(MediaRequest.MediaTime);
            }
        }

        /// <summary>
        /// Seconds ("90") or "hh:mm:ss"; 0 when there is none.
        /// </summary>
        private static float ToSeconds(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return 0;
            }
            // A colon means TimeSpan format, so "01:02:03" gives 3723, and "01:02" is read as
            // hours and minutes (3720), not as 62 seconds.
            if (time.Contains(":"))
            {
                return (float)TimeSpan.Parse(time, CultureInfo.InvariantCulture).TotalSeconds;
            }
            // Plain seconds, parsed with the invariant culture so that "1.5" means one and a half
            // on any machine.
            return float.Parse(time, CultureInfo.InvariantCulture);
        }

        public void RemoveOutputFile()
        {
            // Does nothing when no output path has been resolved or the file is not there.
            if (!string.IsNullOrEmpty(OutputFile) && File.Exists(OutputFile))
            {
                File.Delete(OutputFile);
            }
        }
    }
}
