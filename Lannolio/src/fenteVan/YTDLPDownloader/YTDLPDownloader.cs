/*
 * Downloads a MediaItem's track with a yt-dlp child process into a temporary ".lannolio" file,
 * then hands that file to an FFMpegConverter to produce the requested output. Start resets the
 * per-run flags, checks the updater and format id, and awaits DownloadContent. DownloadContent
 * launches yt-dlp, finds its OS process ids by diffing process lists taken before and after
 * launch, and waits for exit or timeout. Output lines update progress, sizes and ETA and set the
 * video and audio flags; once both are set, ProcessFiles moves the item to Processing and starts
 * the converter, whose events complete, fail or update the item. Cancel, Pause and Stop set
 * mediaItem.Status and kill the processes, and every path checks that status.
 */
using Lannolio;
using Lannolio.Downloader.Exceptions;
using fenteVan;
using Service.Analytic;
using Service.Configurations;
using Service.Helpers;
using Lannolio.UpdateService.Logger;
using Service.MediaConverters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace fenteVan.YTDLPDownloader
{
    /// <summary>
    /// Each instance is bound to one MediaItem at construction; the URL, format id, temp path and
    /// converter are fixed there, so Start, Resume and Reload all reuse the same temp file.
    /// </summary>
    public class YTDLPDownloader : IMediaItemDownloader
    {
        /// <summary>
        /// yt-dlp.exe is expected in the application's base directory.
        /// </summary>
        private string _ytDlpExecutionFile;
        /// <summary>
        /// Ids of yt-dlp processes seen before launch; ytDlpNewProcessIds holds those seen after,
        /// and ytDlpCurProcessIds the difference, which is what KillProcesses kills.
        /// </summary>
        List<int> ytDlpOldProcessIds = new List<int>();
        List<int> ytDlpNewProcessIds = new List<int>();
        List<int> ytDlpCurProcessIds = new List<int>();
        private string _downloadUrl = string.Empty;
        private readonly MediaItem mediaItem;
        private readonly FFMpegConverter _converter;
        private FileInfo _downloadFileInfo;
        /// <summary>
        /// Set by Stop; when true, converter success or error leaves the .lannolio file on disk.
        /// </summary>
        private bool _saving;
        private readonly IAnalyticClient _analyticClient;
        private readonly IDestinationPathConfiguration _destinationPathConfiguration;
        private readonly MediaManager _mediaManager;
        /// <summary>
        /// Both flags must be true before conversion starts; audio-only formats preset the video
        /// flag, so one finished stream is enough.
        /// </summary>
        private bool _videoLoaded = false;
        private bool _audioLoaded = false;
        /// <summary>
        /// UTC time of the last Start that got past the updater check.
        /// </summary>
        private DateTime _timeDownloadStart;
        /// <summary>
        /// Cleared by KillProcesses once it has disposed this instance.
        /// </summary>
        private Process _downloadProcess;
        private string _formatId = string.Empty;

        // Track errors and timeouts
        private bool _downloadFailed = false;
        /// <summary>
        /// Last non-empty stderr line of any kind, used in the failure message and to tell a benign
        /// exit code -1 from a real one.
        /// </summary>
        private string _lastErrorLine = string.Empty;

        /// <summary>
        /// Event handlers are subscribed once here, so repeated Start calls do not add duplicates.
        /// </summary>
        public YTDLPDownloader(MediaItem mediaItem)
        {
            _ytDlpExecutionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe");
            this.mediaItem = mediaItem;
            _downloadUrl = mediaItem.MediaRequest.TrackUrl;
            _formatId = mediaItem.MediaRequest.FormatId;
            _destinationPathConfiguration = IoCContainer.IoC.Resolve<IDestinationPathConfiguration>();
            _destinationPathConfiguration.PrepareTmpFolder();
            // For an item with ID 42 this is "<TempDirectory>\42.lannolio".
            _downloadFileInfo = new FileInfo(Path.Combine(_destinationPathConfiguration.TempDirectory, mediaItem.ID + ".lannolio"));
            // The converter is given the temp path with an "_audio" suffix and the temp path
            // itself.
            _converter = new FFMpegConverter(_downloadFileInfo.FullName + "_audio", _downloadFileInfo.FullName);
            _converter.OnSuccessEvent += _converter_OnSuccessEvent;
            _converter.OnProcessEvent += _converter_OnProcessEvent;
            _converter.OnErrorEvent += _converter_OnErrorEvent;
            _analyticClient = IoCContainer.IoC.Resolve<IAnalyticClient>();
            _mediaManager = IoCContainer.IoC.Resolve<MediaManager>();
        }

        /// <summary>
        /// async void, so callers get no Task; exceptions are caught below and turned into a status
        /// by DownloadCanceled. The flags are reset so a resumed run counts finished streams from
        /// scratch.
        /// </summary>
        public async void Start()
        {
            _downloadFailed = false;
            _lastErrorLine = string.Empty;
            _videoLoaded = false;
            _audioLoaded = false;

            try
            {
                // While YTDLPUpdater reports an update, the item is parked as Paused and no
                // process is launched; Resume can start it later.
                if (YTDLPUpdater.IsUpdating())
                {
                    mediaItem.Status = MediaItemStatus.Paused;
                    _analyticClient.SendDownloadInfo("paused", mediaItem);
                    return;
                }

                mediaItem.Status = MediaItemStatus.Downloading;
                _timeDownloadStart = DateTime.UtcNow;

                // A missing format id fails the item without sending an analytics event.
                if (string.IsNullOrEmpty(_formatId))
                {
                    IoCContainer.IoC.Resolve<ILogger>().Info($"Download Param Error: [FormatId]", "");
                    mediaItem.Status = MediaItemStatus.DownloadingFailed;
                    return;
                }

                // Await the actual download asynchronously
                await DownloadContent(_formatId, _downloadFileInfo.FullName);

                // Both flags are true only if yt-dlp output reported each stream finished;
                // otherwise Start ends here and the status is left as it is.
                if (_videoLoaded && _audioLoaded)
                {
                    ProcessFiles();
                }
            }
            catch (Exception e)
            {
                // Covers the TimeoutExceptions thrown by DownloadContent and
                // WaitForNewProcessesAsync, as well as yt-dlp failures.
                IoCContainer.IoC.Resolve<ILogger>().Exception("YTDLPDownloader", e);
                DownloadCanceled(e);
            }
        }

        /// <summary>
        /// The early return makes Cancel idempotent, so "canceled" is sent once per item.
        /// </summary>
        public void Cancel()
        {
            if (mediaItem.Status == MediaItemStatus.Canceled)
            {
                return;
            }
            mediaItem.Status = MediaItemStatus.Canceled;
            KillProcesses();

            _converter?.Stop();

            _analyticClient.SendDownloadInfo("canceled", mediaItem);
        }

        public void Pause()
        {
            // Unlike Cancel this is unguarded, so each call sends "paused"; an exception the kill
            // causes in Start is ignored by DownloadCanceled because the status is Paused.
            mediaItem.Status = MediaItemStatus.Paused;
            KillProcesses();
            _converter?.Stop();

            _analyticClient.SendDownloadInfo("paused", mediaItem);
        }

        public void Resume(string addonId)
        {
            // Under ItemsLock: if another item is active for this addonId, this one is queued and
            // not started; otherwise it is marked Downloading. Start is called after the lock is
            // released.
            lock (_mediaManager.ItemsLock)
            {
                var activeItem = _mediaManager.GetActiveItem(addonId);
                if (activeItem == null)
                {
                    mediaItem.Status = MediaItemStatus.Downloading;
                }
                else
                {
                    mediaItem.Status = MediaItemStatus.InQueue;
                    return;
                }
            }

            _analyticClient.SendDownloadInfo("resumed", mediaItem);
            Start();
        }

        public void Stop(bool saving = false)
        {
            // Stored before the Completed check, so a completed item still records the saving
            // choice for later converter events.
            _saving = saving;

            if (mediaItem.Status == MediaItemStatus.Completed)
            {
                return;
            }
            try
            {
                // Unlike Cancel, Stop sets Canceled without sending analytics.
                mediaItem.Status = MediaItemStatus.Canceled;
                KillProcesses();
                _converter?.Stop();
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("YTDLPDownloader.Stop", ex);
            }
        }

        /// <summary>
        /// Recreates the temp folder, then restarts whichever stage was active; any other status
        /// does nothing.
        /// </summary>
        public void Reload()
        {
            _destinationPathConfiguration.PrepareTmpFolder();
            if (mediaItem.Status == MediaItemStatus.Downloading)
            {
                Start();
            }
            else if (mediaItem.Status == MediaItemStatus.Processing)
            {
                StartProcessFile();
            }
        }

        // Main download method using Process
        private async Task DownloadContent(string formatId, string outPath, int timeoutSeconds = 3000)
        {
            // Format ids starting with "ba" or equal to "Audio_Only" count as audio-only, so the
            // video flag is preset and one finished stream completes the download. The default
            // timeout of 3000 seconds is 50 minutes.
            if (formatId.StartsWith("ba") || formatId == "Audio_Only")
            {
                _videoLoaded = true;
            }
            // Names the stream being downloaded: "video" until the video flag is set, then
            // "audio".
            mediaItem.DownloadProgressType = _videoLoaded ? "audio" : "video";

            // Get process IDs before starting the process
            ytDlpOldProcessIds = await GetProcessesIdAsync();
            var downloadConfiguration = IoCContainer.IoC.Resolve<IDownloadConfiguration>();
            // Passed to yt-dlp's -N; 1 when multithreading is off.
            int numberOfThreads = downloadConfiguration.UseMultiThreading ? downloadConfiguration.MaxThreads : 1;

            // A limit of 5 gives "5M" for the -r option.
            var downloadLimit = downloadConfiguration.DownloadSpeedLimit + "M";
            // The output template and the exec hook both point at the same path, so whatever file
            // yt-dlp produces ends up as the ".lannolio" file the converter reads; "{}" is escaped
            // as "{{}}" so yt-dlp receives the literal placeholder for the finished file path, and
            // the destination is quoted within the command, since the path may hold spaces.
            string cmdLine = $"-N {numberOfThreads} -r {downloadLimit} -f {QuoteArgument(formatId)} -o \"{outPath}\" --exec \"move /y {{}} \\\"{outPath}\\\"\" {QuoteArgument(_downloadUrl)}";
            // prepare the process
            _downloadProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpExecutionFile,
                    Arguments = cmdLine,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };

            // The handlers run on thread-pool threads as lines arrive and set the flags that Start
            // reads after this method returns.
            _downloadProcess.OutputDataReceived += DownloadProcess_OutputDataReceived;
            _downloadProcess.ErrorDataReceived += DownloadProcess_ErrorDataReceived;

            // start it
            _downloadProcess.Start();
            // Both streams are read asynchronously, which is only allowed after Start, so neither
            // pipe can fill up and block yt-dlp.
            _downloadProcess.BeginOutputReadLine();
            _downloadProcess.BeginErrorReadLine();

            // Wait and retry loop to detect newly spawned yt-dlp process ID during download
            await WaitForNewProcessesAsync(30000);

            // wait asynchronously for exit or timeout
            var waitForExitTask = Task.Run(() => _downloadProcess.WaitForExit());
            // The timeout is counted only after the process has been detected, so the total wait
            // can be up to 30 seconds longer.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));

            // If the timeout wins, the WaitForExit task keeps running until KillProcesses ends the
            // process.
            var completed = await Task.WhenAny(waitForExitTask, timeoutTask);
            if (completed == timeoutTask)
            {
                // Start turns the TimeoutException into the Timeout status.
                KillProcesses();
                throw new TimeoutException("Download process timed out.");
            }

            // Forcefully check if exited in case of slow flush/pipe close
            try
            {
                // The parameterless WaitForExit also waits for the redirected streams to reach end
                // of file, so the handlers have processed the final lines before the flags and
                // _lastErrorLine are read; it throws InvalidOperationException when KillProcesses
                // has already disposed the process.
                _downloadProcess?.WaitForExit();
            }
            catch (InvalidOperationException) { } // safe to ignore

            // After process ends, check exit code and whether download failed internally
            if (mediaItem.Status != MediaItemStatus.Canceled &&
                (_downloadProcess == null || _downloadProcess.ExitCode != 0 || _downloadFailed))
            {
                // && binds tighter than ||, so this reads: null, or (exit code -1 and no stderr at
                // all). Exit code -1 with empty stderr falls through; exit code 1 with last line
                // "ERROR: ..." throws; exit code 0 with _downloadFailed set also throws, because 0
                // is not -1.
                if (_downloadProcess == null || _downloadProcess.ExitCode == -1 && string.IsNullOrEmpty(_lastErrorLine))
                {
                    // In some cases (e.g. pipe disconnect on close), exit code is -1 but download was actually successful.
                    // Since we are here, Start() continues and completes.
                }
                else
                {
                    throw new Exception($"yt-dlp failed with exit code {_downloadProcess?.ExitCode}. Last error: {_lastErrorLine}");
                }
            }
        }

        private static string QuoteArgument(string value)
        {
            // Removes double quotes and trailing backslashes, since a trailing backslash would
            // escape the closing quote under Windows argument parsing; a"b\ becomes "ab" and null
            // becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Reads the total size between "of" and "at" in a progress line such as "0.0% of 12.34MiB
        /// at 1.00MiB/s ETA 00:10"; the text must be longer than 3 characters, or 0 is returned.
        /// </summary>
        private long GetDownloadSize(string data)
        {
            int start = data.IndexOf("of") + 3;
            int end = data.IndexOf("at") - 1;
            if (start > 0 && end - start > 3)
            {
                string text = data.Substring(start, end - start).Trim();
                // Units are tried in order: "12.34MiB" parses after removing "MiB" as about
                // 12,939,427 bytes, while "512KiB" fails here because "KiB" is still present and
                // matches on the next try.
                if (float.TryParse(text.Replace("MiB",""), NumberStyles.Float, CultureInfo.InvariantCulture, out float size))
                {
                    return (long)(size * 1024 * 1024);
                }
                if (float.TryParse(text.Replace("KiB", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                {
                    return (long)(size * 1024);
                }
                if (float.TryParse(text.Replace("B", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                {
                    return (long)size;
                }
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Reads the text between "at" and "ETA" the same way: "1.50MiB/s" gives 1,572,864 bytes
        /// per second, and unparsable text gives 0.
        /// </summary>
        private float GetDownloadSpeed(string data)
        {
            int start = data.IndexOf("at") + 3;
            int end = data.IndexOf("ETA") - 1;
            if (start > 0 && end - start > 3)
            {
                string text = data.Substring(start, end - start).Trim();
                if (float.TryParse(text.Replace("MiB/s",""), NumberStyles.Float, CultureInfo.InvariantCulture, out float speed))
                {
                    return speed * 1024 * 1024;
                }
                else if (float.TryParse(text.Replace("KiB/s",""), NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
                {
                    return speed * 1024;
                }
                else if (float.TryParse(text.Replace("B/s",""), NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
                {
                    return speed;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads what follows "ETA ", which must be 4 to 9 characters long: "01:05" gives 65
        /// seconds and "1:02:03" gives 3723; "Unknown" has no colon and gives 0.
        /// </summary>
        private float GetDownloadTimeLeft(string data)
        {
            var start = data.IndexOf("ETA") + 4;
            var end = data.Length;
            if (start > 0 && end - start > 3 && end - start < 10)
            {
                string text = data.Substring(start, end - start).Trim();
                var parts = text.Split(':');
                if (parts.Length == 2)
                {
                    if (int.TryParse(parts[0], out int minutes) && int.TryParse(parts[1], out int seconds))
                    {
                        return minutes * 60 + seconds;
                    }
                }
                else if (parts.Length == 3)
                {
                    if (int.TryParse(parts[0], out int hours) && int.TryParse(parts[1], out int minutes) && int.TryParse(parts[2], out int seconds))
                    {
                        return hours * 3600 + minutes * 60 + seconds;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Parses stdout lines such as "[download]  45.3% of 12.34MiB at 1.00MiB/s ETA 00:10";
        /// lines that are neither [download] nor [Exec] are ignored.
        /// </summary>
        private void DownloadProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            if (!string.IsNullOrEmpty(data))
            {
                if (data.Contains("[download]"))
                {
                    int startIndex = data.IndexOf("[download]") + "[download]".Length;
                    string percentagePart = data.Substring(startIndex).Trim();
                    int percentageIndex = percentagePart.IndexOf("%");
                    if (percentageIndex != -1)
                    {
                        if (double.TryParse(percentagePart.Substring(0, percentageIndex).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double percentage))
                        {
                            // The 0% line opens a stream, so its size goes to the video field
                            // until the video flag is set, and to the audio field after that.
                            if (percentage == 0)
                            {
                                if (!_videoLoaded)
                                {
                                    mediaItem.VideoDownloadSize = GetDownloadSize(percentagePart);
                                }
                                else
                                {
                                    mediaItem.AudioDownloadSize = GetDownloadSize(percentagePart);
                                }
                            }
                            // Truncated, so 45.3 becomes 45.
                            mediaItem.Progress = (int)percentage;

                            // Below 100 the ETA is refreshed; reaching 100 marks the current
                            // stream done, the video flag first and then the audio flag.
                            if (mediaItem.Progress < 100)
                            {
                                GetDownloadSpeed(percentagePart);
                                mediaItem.TotalDownloadTimeLeft = GetDownloadTimeLeft(percentagePart);
                            }
                            else
                            {
                                if (!_videoLoaded)
                                {
                                    _videoLoaded = true;
                                }
                                else if (!_audioLoaded)
                                {
                                    _audioLoaded = true;
                                }
                                mediaItem.DownloadProgressType = _videoLoaded ? "audio" : "video";
                            }
                        }
                        else
                        {
                            IoCContainer.IoC.Resolve<ILogger>().Info($"Download Output Error: [Error parsing progress percentage]", "");
                        }
                    }
                }
                else if (data.Contains("[Exec]"))
                {
                    // yt-dlp tags the --exec move hook's output with [Exec]; that line also sets
                    // the audio flag if it is not set yet.
                    if (!_audioLoaded)
                    {
                        _audioLoaded = true;
                        mediaItem.DownloadProgressType = "audio";
                    }
                }
            }
        }
        private void DownloadProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            if (!string.IsNullOrEmpty(data))
            {
                // Warnings also overwrite this, so a run that logged a warning and exited with -1
                // is reported as a failure.
                _lastErrorLine = data;
                if (IsErrorMessage(data))
                {
                    _downloadFailed = true;
                    IoCContainer.IoC.Resolve<ILogger>().Info($"Download Error: [{data}]", $"");
                }
                else
                {
                    IoCContainer.IoC.Resolve<ILogger>().Info($"Download Warning: [{data}]", $"");
                }
            }
        }
        /// <summary>
        /// A "warning" anywhere wins, ignoring case: "WARNING: request failed, retrying" is benign,
        /// while "ERROR: Video unavailable" is an error.
        /// </summary>
        private bool IsErrorMessage(string message)
        {
            // Treat anything containing warning as benign, otherwise match known error signals
            if (message.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Matching ignores case, so "geo-restricted" in any case also counts.
            string[] errorKeywords = { "error", "failed", "not found", "invalid", "exception", "Geo-restricted", "This video is unavailable" };
            return errorKeywords.Any(k => message.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Canceled and Paused are kept so that exceptions caused by killing the process do not
        /// overwrite a user action; every HttpRequestException maps to Error403.
        /// </summary>
        private void DownloadCanceled(Exception exception)
        {
            if (mediaItem.Status == MediaItemStatus.Canceled || mediaItem.Status == MediaItemStatus.Paused)
            {
                return;
            }

            if (exception is HttpRequestException)
            {
                mediaItem.Status = MediaItemStatus.Error403;
            }
            else if (exception is TimeoutException)
            {
                mediaItem.Status = MediaItemStatus.Timeout;
            }
            else if (exception is TooManyRetriesException)
            {
                mediaItem.Status = MediaItemStatus.TooManyRetried;
            }
            else
            {
                mediaItem.Status = MediaItemStatus.Error;
            }

            if (mediaItem.IsFailed())
            {
                // Deletes the partial temp file only when IsFailed says the new status counts as
                // failed.
                RemoveLannolioFiles();
            }
        }

        private void StartProcessFile()
        {
            // Output name and processing arguments are set on the item before the converter reads
            // them; the thread count follows the same rule as the download.
            mediaItem.ResolveOutputFileName();
            mediaItem.PrepareProcessingArgs();

            var downloadConfiguration = IoCContainer.IoC.Resolve<IDownloadConfiguration>();
            var threadsCount = downloadConfiguration.UseMultiThreading ? downloadConfiguration.MaxThreads : 1;

            _converter?.Process(mediaItem.MediaRequest.Format, mediaItem.OutputFile, mediaItem.MediaRequest.StartTime, mediaItem.MediaRequest.EndTime, GetQuality(), mediaItem.TotalMediaTime, threadsCount);
        }

        private void ProcessFiles()
        {
            IoCContainer.IoC.Resolve<ILogger>().Info($"ProcessFiles:{mediaItem.ID}; VideoLoaded:{_videoLoaded}; AudioLoaded:{_audioLoaded}", "");
            // Only a Downloading item moves to Processing, so an item canceled or paused
            // mid-download is not converted; setup exceptions leave it ProcessingFailed.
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
                    IoCContainer.IoC.Resolve<ILogger>().Exception("YTDLPDownloader.ProcessFiles", ex);
                }
            }
        }

        private void _converter_OnSuccessEvent()
        {
            // Only a Processing item is completed, so success after a Stop leaves the Canceled
            // status; the temp file is kept only after Stop(saving: true).
            if (mediaItem.Status == MediaItemStatus.Processing)
            {
                mediaItem.Status = MediaItemStatus.Completed;
                mediaItem.Progress = 100;
                _analyticClient.SendDownloadInfo("downloaded", mediaItem);
            }

            if (!_saving)
            {
                RemoveLannolioFiles();
            }
        }

        private void _converter_OnProcessEvent(string line)
        {
            // Only ffmpeg lines starting with "frame=" or "size=" are used, and the 11 characters
            // after " time=" are parsed; the fractional part is dropped.
            int startIndex = line.IndexOf(" time=");
            if (line.IndexOf("frame=") == 0 || line.IndexOf("size=") == 0)
            {
                if (startIndex > 0 && DateTime.TryParseExact(line.Substring(startIndex + 6, 11), "hh:mm:ss.ff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime progressTime))
                {
                    float seconds = (progressTime.Hour * 60 + progressTime.Minute) * 60 + progressTime.Second;

                    // 2 minutes 10 seconds gives 130 seconds; with TotalMediaTime 260 that is 50.
                    // A TotalMediaTime below 1 gives 0 instead of a division, and the result is
                    // clamped to 0..100.
                    int progress = (int)((mediaItem.TotalMediaTime < 1) ? 0f : ((seconds * 100f) / mediaItem.TotalMediaTime));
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

        private void _converter_OnErrorEvent()
        {
            // Unless saving, a Processing item becomes ProcessingFailed with an "error" event and
            // the temp file is removed; the output file is removed in every case.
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
        /// async void: callers continue without waiting for the kill to finish, so it works on the
        /// processes of the moment it is called, not on those a quick resume starts. Both the
        /// detected yt-dlp processes and the launched process are killed; errors are swallowed,
        /// since a process may already have exited.
        /// </summary>
        private async void KillProcesses()
        {
            var curProcessIds = ytDlpCurProcessIds;
            var proc = _downloadProcess;
            if (curProcessIds != null)
            {
                foreach (var ytDlpCurProcessId in curProcessIds)
                {
                    Process process = null;
                    try
                    {
                        // GetProcessById throws once the process has exited, and that is swallowed
                        // like any other kill error.
                        process = Process.GetProcessById(ytDlpCurProcessId);
                        process.Kill();
                        if (process != null)
                        {
                            await Task.Run(() => { process.WaitForExit(); });
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (process != null)
                        {
                            process.Dispose();
                        }
                    }
                }
                // This is the same list object as ytDlpCurProcessIds unless Start has replaced it,
                // so a second call finds nothing to kill.
                curProcessIds.Clear();
            }
            if (proc != null)
            {
                try
                {
                    bool hasExited;
                    try
                    {
                        // HasExited throws for a disposed or unstarted process, which is treated
                        // as exited.
                        hasExited = proc.HasExited;
                    }
                    catch
                    {
                        hasExited = true;
                    }

                    if (!hasExited)
                    {
                        proc.Kill();
                        await Task.Run(() => { try { proc?.WaitForExit(); } catch { } });
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    proc.Dispose();
                    // The field is cleared only if a new run has not replaced it; DownloadContent
                    // treats a null process as no failure.
                    if (_downloadProcess == proc)
                    {
                        _downloadProcess = null;
                    }
                }
            }
        }

        private async Task<List<int>> GetProcessesIdAsync(string processName = "yt-dlp")
        {
            // Ids of every process with this name on the machine, gathered on the thread pool; the
            // list is empty when none are found.
            Process[] processes = await Task.Run(() => Process.GetProcessesByName(processName));
            if (processes.Length > 0)
            {
                return processes.Select(p => p.Id).ToList();
            }
            return new List<int>();
        }

        /// <summary>
        /// Returns the ids in secondList that are missing from firstList, in secondList's order:
        /// [10, 20] and [10, 20, 35] give [35].
        /// </summary>
        private List<int> GetCurrentProcessId(List<int> firstList, List<int> secondList)
        {
            var basedList = new HashSet<int>(firstList);
            var currentList = new List<int>();

            foreach (var id in secondList)
            {
                if (!basedList.Contains(id))
                {
                    currentList.Add(id);
                }
            }
            return currentList;
        }

        /// <summary>
        /// Polls every 200 ms and stores the first non-empty difference; a cancelled delay becomes
        /// a TimeoutException, but if cancellation is noticed at the loop check the method returns
        /// without setting ytDlpCurProcessIds.
        /// </summary>
        private async Task WaitForNewProcessesAsync(int timeoutMillis = 30000)
        {
            using (var cts = new System.Threading.CancellationTokenSource(timeoutMillis))
            {
                try
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        ytDlpNewProcessIds = await GetProcessesIdAsync("yt-dlp");
                        var currentProcessIds = GetCurrentProcessId(ytDlpOldProcessIds, ytDlpNewProcessIds);

                        if (currentProcessIds.Any())
                        {
                            ytDlpCurProcessIds = currentProcessIds;
                            return;
                        }
                        await Task.Delay(200, cts.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    throw new TimeoutException("Timed out waiting for yt-dlp process to start.");
                }
            }
        }

        private string GetQuality()
        {
            // "320kbps" becomes "320" and "1080p" becomes "1080".
            return mediaItem.MediaRequest.Quality.Replace("kbps", "").Replace("p", "");
        }

        public DateTime GetDownloadStartedDateTime()
        {
            // Default DateTime until a Start gets past the updater check.
            return _timeDownloadStart;
        }

        public void RemoveLannolioFiles()
        {
            // Delete errors are logged, not thrown, so the converter handlers that call this keep
            // running.
            try
            {
                if (_downloadFileInfo.Exists)
                {
                    _downloadFileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("YTDLPDownloader.RemoveLannolioFiles.", ex, "videoFile: " + _downloadFileInfo.FullName);
            }
        }
    }
}
