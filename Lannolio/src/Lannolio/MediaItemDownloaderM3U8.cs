/*
 * Downloads an HLS stream for one MediaItem and hands the result to FFmpeg for conversion. Start
 * fetches the playlist, following a master playlist to the variant that matches the requested
 * quality. StartDownload then fetches the segments in parallel into the temp folder and joins them
 * into one video file. It downloads a separate audio file when AudioUrl is set, and finally starts
 * the converter, whose success, error and progress events update the item. _videoLoaded,
 * _audioLoaded and _downloadedFilenames record finished work, so Resume can call StartDownload
 * again and skip it. Pause, Cancel and Stop use the shared _cts and the _isStopped flag to halt
 * transfers in flight.
 */
using Lannolio.Downloader.Exceptions;
using fenteVan;
using M3U8Parser;
using M3U8Parser.ExtXType;
using Service.Analytic;
using Service.Configurations;
using Service.Helpers;
using Lannolio.UpdateService.Logger;
using Service.MediaConverters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lannolio
{
    public class MediaItemDownloaderM3U8 : IMediaItemDownloader
    {
        private readonly MediaItem mediaItem;
        private readonly FFMpegConverter _converter;
        private FileInfo _audioFileInfo;
        private FileInfo _videoFileInfo;
        /// <summary>
        /// Replaced with a fresh source at the start of each segment or audio stage, because Pause,
        /// Cancel and Stop leave the previous one cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _saving;
        /// <summary>
        /// Segment URIs in playlist order. Their file names double as temp file names, and
        /// MergeMediaFiles and RemoveMediaFiles rebuild the same paths from them.
        /// </summary>
        private List<string> _mediaFilenames = new List<string>();
        /// <summary>
        /// Segment URIs already saved to disk. Pause keeps this list so a resumed run skips those
        /// segments; Cancel and Stop replace it with an empty list.
        /// </summary>
        private List<string> _downloadedFilenames = new List<string>();
        private readonly IAnalyticClient _analyticClient;
        private readonly IDestinationPathConfiguration _destinationPathConfiguration;
        private readonly MediaManager _mediaManager;
        /// <summary>
        /// Starts as the playlist URL and moves to the variant playlist's URL when a master
        /// playlist is followed; relative segment URIs are resolved against it.
        /// </summary>
        private Uri _baseUri;
        /// <summary>
        /// Set by Pause, Cancel and Stop. Segment tasks still waiting on the semaphore check it and
        /// return without downloading, and if it is set after the batch, the merge is skipped.
        /// </summary>
        private bool _isStopped = false;
        /// <summary>
        /// Stage flags: video is set only after the segments are merged, and audio after the audio
        /// file is written or in Start when there is no AudioUrl. Both must be true before
        /// conversion starts.
        /// </summary>
        private bool _videoLoaded = false;
        private bool _audioLoaded = false;
        private DateTime _timeDownloadStart;

        /// <summary>
        /// Temp file paths come from the item ID, so each item gets its own pair. The converter
        /// receives them here and reads them only when Process runs.
        /// </summary>
        public MediaItemDownloaderM3U8(MediaItem mediaItem)
        {
            this.mediaItem = mediaItem;
            _destinationPathConfiguration = IoCContainer.IoC.Resolve<IDestinationPathConfiguration>();
            _destinationPathConfiguration.PrepareTmpFolder();

            _audioFileInfo = new FileInfo(Path.Combine(_destinationPathConfiguration.TempDirectory, mediaItem.ID + "_audio.lannolio"));
            _videoFileInfo = new FileInfo(Path.Combine(_destinationPathConfiguration.TempDirectory, mediaItem.ID + "_video.lannolio"));

            _converter = new FFMpegConverter(_audioFileInfo.FullName, _videoFileInfo.FullName);
            _converter.OnErrorEvent += _converter_OnErrorEvent;
            _converter.OnSuccessEvent += _converter_OnSuccessEvent;
            _converter.OnProcessEvent += _converter_OnProcessEvent;
            _analyticClient = IoCContainer.IoC.Resolve<IAnalyticClient>();
            _mediaManager = IoCContainer.IoC.Resolve<MediaManager>();

            _baseUri = new Uri(mediaItem.MediaRequest.VideoUrl);
        }

        /// <summary>
        /// Runs the conversion on the downloaded temp files, using MaxThreads when multithreading
        /// is on and 1 otherwise. The outcome arrives through the converter events, not a return
        /// value.
        /// </summary>
        private void StartProcessFile()
        {
            mediaItem.ResolveOutputFileName();
            mediaItem.PrepareProcessingArgs();
            var downloadConfiguration = IoCContainer.IoC.Resolve<IDownloadConfiguration>();
            var threads = downloadConfiguration.UseMultiThreading ? downloadConfiguration.MaxThreads : 1;
            _converter?.Process(mediaItem.MediaRequest.Format, mediaItem.OutputFile, mediaItem.MediaRequest.StartTime, mediaItem.MediaRequest.EndTime, GetQuality(), mediaItem.TotalMediaTime, threads);
        }

        /// <summary>
        /// Only an item still in Processing becomes Completed, so one stopped meanwhile keeps its
        /// status. Temp files are kept when Stop was called with saving set.
        /// </summary>
        private void _converter_OnSuccessEvent()
        {
            if (mediaItem.Status == MediaItemStatus.Processing)
            {
                mediaItem.Status = MediaItemStatus.Completed;
                mediaItem.Progress = 100;
                _analyticClient.SendDownloadInfo("downloaded", mediaItem);
            }
            if (_saving == false)
            {
                RemoveLannolioFiles();
            }
        }

        /// <summary>
        /// Reads FFmpeg status lines that start with frame= or size=: the 11 characters after "
        /// time=" are parsed as hh:mm:ss.ff, and the fraction is dropped. Example: time=00:01:30.50
        /// gives 90 seconds, and with TotalMediaTime 180 that is 9000 / 180 = 50 percent. A
        /// TotalMediaTime below 1 yields 0, and the result is clamped to 0..100.
        /// </summary>
        private void _converter_OnProcessEvent(string line)
        {
            var timePos = line.IndexOf(" time=");
            if (line.IndexOf("frame=") == 0 || line.IndexOf("size=") == 0)
            {
                if (timePos > 0)
                {
                    var time = line.Substring(timePos + 6, 11);
                    if (DateTime.TryParseExact(time, "hh:mm:ss.ff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime progressTime))
                    {
                        var currentSeconds = (progressTime.Hour * 60 + progressTime.Minute) * 60 + progressTime.Second;
                        var calculated = mediaItem.TotalMediaTime < 1 ? 0 : (currentSeconds * 100) / mediaItem.TotalMediaTime;
                        var progress = (int)calculated;

                        if (progress < 0)
                        {
                            progress = 0;
                        }

                        if (progress > 100)
                        {
                            progress = 100;
                        }

                        if (progress != mediaItem.Progress)
                        {
                            mediaItem.Progress = progress;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With saving set, the status and temp files are left alone, but the output file is
        /// removed in every case.
        /// </summary>
        private void _converter_OnErrorEvent()
        {
            IoCContainer.IoC.Resolve<ILogger>().Info("_converter_OnErrorEvent:" + mediaItem.ID + ";", "");

            if (!_saving)
            {
                if (mediaItem.Status == MediaItemStatus.Processing)
                {
                    mediaItem.Status = MediaItemStatus.ProcessingFailed;
                    _analyticClient.SendDownloadInfo("error", mediaItem);
                }
                RemoveLannolioFiles();
            }
            mediaItem.RemoveOutputFile();
        }

        /// <summary>
        /// Rebuilds each segment's temp path from the URI's file name. An exception ends the loop
        /// and is only logged, leaving the later files in place.
        /// </summary>
        public void RemoveMediaFiles()
        {
            try
            {
                foreach (var filename in _mediaFilenames)
                {
                    string file = Path.Combine(_destinationPathConfiguration.TempDirectory, Path.GetFileName(filename));
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloaderM3U8.RemoveMediaFiles.", ex);
            }
        }

        /// <summary>
        /// Deletes the audio and video temp files, then the segment files. Each delete has its own
        /// try, so a failure on one does not stop the others.
        /// </summary>
        public void RemoveLannolioFiles()
        {
            try
            {
                if (_audioFileInfo.Exists)
                {
                    _audioFileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloader.RemoveLannolioFiles.", ex, "audioFile: " + _audioFileInfo.FullName);
            }

            try
            {
                if (_videoFileInfo.Exists)
                {
                    _videoFileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloader.RemoveLannolioFiles.", ex, "videoFile: " + _videoFileInfo.FullName);
            }

            RemoveMediaFiles();
        }

        /// <summary>
        /// As async void, callers can't await this or observe its exceptions, so every failure is
        /// logged here and passed to DownloadCanceled. A missing AudioUrl marks the audio stage
        /// done up front, so StartDownload goes straight from video to conversion.
        /// </summary>
        public async void Start()
        {
            try
            {
                mediaItem.Status = MediaItemStatus.Downloading;
                _timeDownloadStart = DateTime.UtcNow;
                _mediaFilenames = await DownloadAndParseM3U8();

                if (string.IsNullOrEmpty(mediaItem.MediaRequest.AudioUrl))
                {
                    _audioLoaded = true;
                }

                StartDownload();
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloader Excetion: ", ex);
                DownloadCanceled(ex);
            }
        }

        /// <summary>
        /// Each stage runs only while its flag is unset, so a resumed call continues where the last
        /// one stopped. When DownloadMediaFiles returns after a pause without merging, _videoLoaded
        /// stays false and the later stages are skipped.
        /// </summary>
        public async void StartDownload()
        {
            try
            {
                var downloadConfiguration = IoCContainer.IoC.Resolve<IDownloadConfiguration>();
                var threads = downloadConfiguration.UseMultiThreading ? downloadConfiguration.MaxThreads : 1;

                if (!_videoLoaded)
                {
                    await DownloadMediaFiles(threads);
                }

                if (_videoLoaded && !_audioLoaded)
                {
                    await DownloadAudioAsync(mediaItem.MediaRequest.AudioUrl, _audioFileInfo.FullName);
                }

                if (_videoLoaded && _audioLoaded)
                {
                    mediaItem.Progress = 100;
                    ProcessFiles();
                }
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloader_startDownload Exception: ", ex);
                DownloadCanceled(ex);
            }
        }

        /// <summary>
        /// Unlike Pause, this clears the finished-segment list and deletes the temp files, so a
        /// later run starts over.
        /// </summary>
        public void Cancel()
        {
            mediaItem.Status = MediaItemStatus.Canceled;
            _downloadedFilenames = new List<string>();
            _isStopped = true;
            _cts.Cancel();
            _converter?.Stop();
            RemoveLannolioFiles();
            _analyticClient.SendDownloadInfo("canceled", mediaItem);
        }

        /// <summary>
        /// Keeps the temp files and _downloadedFilenames so Resume can continue. The converter is
        /// stopped as well, in case conversion had begun.
        /// </summary>
        public void Pause()
        {
            mediaItem.Status = MediaItemStatus.Paused;
            _isStopped = true;
            _cts.Cancel();
            _converter?.Stop();
            _analyticClient.SendDownloadInfo("paused", mediaItem);
        }

        /// <summary>
        /// The active-item check and the status change happen together under ItemsLock, so they are
        /// not interleaved with other callers that hold the same lock. StartDownload is called
        /// directly and reuses the segment list from the earlier Start.
        /// </summary>
        public void Resume(string addonId)
        {
            lock (_mediaManager.ItemsLock)
            {
                var activeQueueItemId = _mediaManager.GetActiveItem(addonId);
                if (activeQueueItemId != null)
                {
                    // another task is already active, set to awaiting
                    mediaItem.Status = MediaItemStatus.InQueue;
                    return;
                }

                mediaItem.Status = MediaItemStatus.Downloading;
            }
            _analyticClient.SendDownloadInfo("resumed", mediaItem);
            _isStopped = false;
            StartDownload();
        }

        /// <summary>
        /// _saving is stored before the Completed check, so converter callbacks see it even then.
        /// This method deletes the temp files regardless of saving, and errors are only logged.
        /// </summary>
        public void Stop(bool saving = false)
        {
            _saving = saving;
            if (mediaItem.Status == MediaItemStatus.Completed)
            {
                return;
            }

            try
            {
                mediaItem.Status = MediaItemStatus.Canceled;
                _downloadedFilenames = new List<string>();
                _isStopped = true;
                _cts.Cancel();
                _converter?.Stop();
                RemoveLannolioFiles();
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloader.Stop", ex);
            }
        }

        /// <summary>
        /// Rebuilds the temp paths from the current TempDirectory with new FileInfo objects, then
        /// restarts the stage the status names. Downloading reruns everything from the playlist,
        /// and Processing reruns only the conversion; other statuses do nothing.
        /// </summary>
        public void Reload()
        {
            _destinationPathConfiguration.PrepareTmpFolder();
            _audioFileInfo = new FileInfo(Path.Combine(_destinationPathConfiguration.TempDirectory, mediaItem.ID + "_audio.lannolio"));
            _videoFileInfo = new FileInfo(Path.Combine(_destinationPathConfiguration.TempDirectory, mediaItem.ID + "_video.lannolio"));

            if (mediaItem.Status == MediaItemStatus.Downloading)
            {
                Start();
            }
            else if (mediaItem.Status == MediaItemStatus.Processing)
            {
                StartProcessFile();
            }
        }

        /// <summary>
        /// Returns the URI of the variant whose resolution height equals the requested quality; for
        /// example, Quality "720p" matches Height 720. An empty string means the text has no
        /// streams, which the caller takes as a media playlist. The returned URI may be relative.
        /// </summary>
        public string GetMasterURLFromM3U8(string m3u8Content)
        {
            MasterPlaylist masterPlaylist = MasterPlaylist.LoadFromText(m3u8Content);

            var streamsList = new List<string>();
            if (masterPlaylist.Streams.Count == 0)
            {
                return string.Empty;
            }

            foreach (StreamInf stream in masterPlaylist.Streams)
            {
                if (stream.Resolution != null)
                {
                    if (stream.Resolution.Height.ToString() == GetQuality())
                    {
                        return stream.Uri;
                    }
                    else
                    {
                        streamsList.Add(stream.Uri);
                    }
                }
            }

            // With no match, the last stream that has a resolution is used; if no stream has a
            // resolution, the last stream.
            return streamsList.Count > 0 ? streamsList[streamsList.Count - 1] : masterPlaylist.Streams[masterPlaylist.Streams.Count - 1].Uri;
        }

        /// <summary>
        /// Flattens the segments of every media segment into one list of URIs, in playlist order
        /// and as written (possibly relative).
        /// </summary>
        public List<string> GetMediaURLFromM3U8(string m3u8Content)
        {
            var filenames = new List<string>();
            MediaPlaylist playlist = MediaPlaylist.LoadFromText(m3u8Content);
            foreach (MediaSegment mediaSegment in playlist.MediaSegments)
            {
                foreach (var item in mediaSegment.Segments)
                {
                    filenames.Add(item.Uri);
                }
            }
            return filenames;
        }

        /// <summary>
        /// One HttpClient serves both requests. When a variant is chosen, _baseUri becomes the
        /// variant URL resolved against the master URL, so segment URIs later resolve relative to
        /// the variant playlist.
        /// </summary>
        private async Task<List<string>> DownloadAndParseM3U8()
        {
            using var client = new HttpClient();

            var m3u8Contents = await GetM3U8Contents(client, _baseUri.ToString());
            var masterURL = GetMasterURLFromM3U8(m3u8Contents);

            List<string> mediaURL = new List<string>();
            if (string.IsNullOrEmpty(masterURL))
            {
                mediaURL = GetMediaURLFromM3U8(m3u8Contents);
            }
            else
            {
                _baseUri = new Uri(_baseUri, masterURL);
                m3u8Contents = await GetM3U8Contents(client, _baseUri.ToString());
                mediaURL = GetMediaURLFromM3U8(m3u8Contents);
            }

            return mediaURL;
        }

        /// <summary>
        /// Each request has its own 10-second timeout. Any failure, including a non-success status,
        /// is rethrown as TimeoutException with the original inside, which DownloadCanceled maps to
        /// Error404.
        /// </summary>
        private async Task<string> GetM3U8Contents(HttpClient client, string url)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            try
            {
                using var response = await client.GetAsync(url, cts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"GetM3U8Contents Exception: {response.StatusCode}");
                }

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new TimeoutException("Request timed out for URL: " + url, ex);
            }
        }

        /// <summary>
        /// Queues one task per segment not yet in _downloadedFilenames and waits for all of them.
        /// completedDownloads starts from the earlier count, so with 40 segments and 10 done before
        /// a pause, the next finished segment sets 11 * 100 / 40 = 27. A failing segment makes
        /// WhenAll throw into StartDownload's catch. Returns true only after merging.
        /// </summary>
        private async Task<bool> DownloadMediaFiles(int maxConcurrentDownloads = 16)
        {
            _isStopped = false;
            _cts = new CancellationTokenSource();
            var completedDownloads = _downloadedFilenames.Count;
            var downloadTasks = new List<Task>();

            using var client = new HttpClient();
            using var semaphore = new SemaphoreSlim(maxConcurrentDownloads);

            foreach (var uri in _mediaFilenames)
            {
                if (_downloadedFilenames != null && _downloadedFilenames.Contains(uri))
                {
                    continue;
                }

                downloadTasks.Add(Task.Run(async () =>
                {
                    // The semaphore caps concurrent HTTP transfers at maxConcurrentDownloads. Every
                    // task releases its slot, also when it returns early or fails.
                    await semaphore.WaitAsync();
                    try
                    {
                        if (_isStopped)
                        {
                            return;
                        }

                        // The result is the URI itself, so _downloadedFilenames holds the same
                        // strings the skip check above compares.
                        string result = await DownloadFileAsync(client, uri, _cts.Token);
                        if (!string.IsNullOrEmpty(result))
                        {
                            // Segments complete on several threads at once.
                            lock (semaphore)
                            {
                                _downloadedFilenames.Add(result);
                                completedDownloads++;
                                mediaItem.Progress = (completedDownloads * 100) / _mediaFilenames.Count;
                            }
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, _cts.Token));
            }

            await Task.WhenAll(downloadTasks);

            if (!_isStopped)
            {
                MergeMediaFiles(_videoFileInfo.FullName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Streams the response into a temp file named after the URI's last path part, overwriting
        /// any earlier partial copy, and returns the given URI. A non-success status is logged and
        /// thrown as an HttpRequestException whose inner exception is a plain Exception, which
        /// DownloadCanceled maps to Error403.
        /// </summary>
        private async Task<string> DownloadFileAsync(HttpClient client, string filename, CancellationToken cancellationToken)
        {
            Uri fileUrl = new Uri(_baseUri, filename);
            var filePath = Path.Combine(_destinationPathConfiguration.TempDirectory, Path.GetFileName(filename));
            using var response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                IoCContainer.IoC.Resolve<ILogger>().Info($"DownloadFileAsync Response Exception: Error {response.StatusCode} - {response.ReasonPhrase}", "");
                throw new HttpRequestException("DownloadFileAsync Response Exception", new Exception());
            }

            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                }
            }

            return filename;
        }

        /// <summary>
        /// The output is truncated first, so a rerun rewrites it completely. A missing segment file
        /// makes FileMode.Open throw, which leaves _videoLoaded false.
        /// </summary>
        private void MergeMediaFiles(string outputFile)
        {
            // Merge all segment files into a single output file
            using (var outputStream = new FileStream(outputFile, FileMode.Create))
            {
                // Segments are joined in playlist order.
                foreach (var file in _mediaFilenames)
                {
                    var input = Path.Combine(_destinationPathConfiguration.TempDirectory, Path.GetFileName(file));
                    using (var inputStream = new FileStream(input, FileMode.Open, FileAccess.Read))
                    {
                        inputStream.CopyTo(outputStream);
                    }
                }
            }

            _videoLoaded = true;
        }

        /// <summary>
        /// Downloads the whole audio file from the start on each call with a fresh token source, so
        /// a Pause during this stage cancels it. A non-success status is thrown the same way as in
        /// DownloadFileAsync.
        /// </summary>
        private async Task<bool> DownloadAudioAsync(string url, string filePath)
        {
            _cts = new CancellationTokenSource();
            using var client = new HttpClient();
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                IoCContainer.IoC.Resolve<ILogger>().Info($"DownloadAudioAsync Response Exception: Error {response.StatusCode} - {response.ReasonPhrase}", "");
                throw new HttpRequestException("DownloadAudioAsync Response Exception", new Exception());
            }

            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, bytesRead, _cts.Token);
                }
            }

            _audioLoaded = true;

            return true;
        }


        /// <summary>
        /// Maps an exception to a failure status unless the item is already Canceled. An
        /// HttpRequestException without an inner HttpRequestException becomes Error403, and a
        /// TimeoutException from GetM3U8Contents becomes Error404. A TaskCanceledException keeps
        /// the current status, such as Paused.
        /// </summary>
        private void DownloadCanceled(Exception exception)
        {
            if (mediaItem.Status == MediaItemStatus.Canceled)
            {
                return;
            }

            var requestException = exception as HttpRequestException;
            if (requestException != null)
            {
                if (requestException.InnerException is HttpRequestException httpException)
                {
                    // Only an inner exception with a StatusCode entry in Data selects 403 or 404;
                    // other codes leave the status unchanged.
                    if (httpException.Data.Contains("StatusCode"))
                    {
                        var statusCode = (HttpStatusCode)httpException.Data["StatusCode"];
                        switch (statusCode)
                        {
                            case HttpStatusCode.Forbidden:
                                mediaItem.Status = MediaItemStatus.Error403;
                                break;
                            case HttpStatusCode.NotFound:
                                mediaItem.Status = MediaItemStatus.Error404;
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    mediaItem.Status = MediaItemStatus.Error403;
                }

            }
            else if (exception is TimeoutException)
            {
                mediaItem.Status = MediaItemStatus.Error404;
            }
            else if (exception is TaskCanceledException)
            {
                // download canceled
            }
            else if (exception is TooManyRetriesException)
            {
                mediaItem.Status = MediaItemStatus.Timeout;
            }
            else
            {
                mediaItem.Status = MediaItemStatus.Error;
            }

            if (mediaItem.IsFailed())
            {
                RemoveLannolioFiles();
            }
        }

        /// <summary>
        /// Moves to Processing only from Downloading, so an item paused or cancelled during the
        /// last download stage is not converted. A synchronous failure in StartProcessFile marks
        /// the item ProcessingFailed.
        /// </summary>
        private void ProcessFiles()
        {
            IoCContainer.IoC.Resolve<ILogger>().Info($"ProcessFiles:{mediaItem.ID}; VideoLoaded:{_videoLoaded}; AudioLoaded:{_audioLoaded}", "");
            if (_videoLoaded && _audioLoaded)
            {
                try
                {
                    if (MediaItemStatus.Downloading.Equals(mediaItem.Status))
                    {
                        mediaItem.Status = MediaItemStatus.Processing;
                        StartProcessFile();
                    }
                }
                catch (Exception ex)
                {
                    mediaItem.Status = MediaItemStatus.ProcessingFailed;
                    IoCContainer.IoC.Resolve<ILogger>().Exception("MediaItemDownloaderM3U8.ProcessFiles", ex);
                }
            }
        }
        /// <summary>
        /// Strips the unit suffixes so the value compares with a resolution height: "720p" gives
        /// "720" and "128kbps" gives "128". A null Quality throws NullReferenceException.
        /// </summary>
        private string GetQuality()
        {
            return mediaItem.MediaRequest.Quality.Replace("kbps", "").Replace("p", "");
        }

        /// <summary>
        /// Set in Start; until then this returns the default DateTime.
        /// </summary>
        public DateTime GetDownloadStartedDateTime()
        {
            return _timeDownloadStart;
        }
    }
}
