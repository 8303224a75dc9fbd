/*
 * Runs a command loop over standard input until input ends or a line reads "exit". A line that
 * begins with "{" is read as a JSON message, and only video.get-info gets a reply, written to
 * standard output. A "download" line carries a JSON request after the word; the request becomes a
 * MediaItem, is added to the shared MediaManager and starts at once. The other commands act on the
 * latest item and its downloader only. The registrations come first because MediaItem resolves its
 * settings from IoCContainer, which throws for an unregistered type.
 */
using fenteVan;
using Lannolio;
using Lannolio.UpdateService.Logger;
using Newtonsoft.Json;
using Service.Analytic;
using Service.Configurations;
using Service.Helpers;
using Service.MessageBus.Messages;
using Service.MessageBus.MessageHandlers;
using System;

namespace Service
{
    /// <summary>
    /// Reads standard input a line at a time: a message to handle, or a command for a download.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IoCContainer.IoC.Register<ILogger>(new Logger());
            IoCContainer.IoC.Register<IDestinationPathConfiguration>(new DestinationPathConfiguration());
            IoCContainer.IoC.Register<IDownloadConfiguration>(new DownloadConfiguration());
            IoCContainer.IoC.Register<IAnalyticClient>(new AnalyticClient());
            var mediaManager = new MediaManager();
            // Registered under MediaManager itself, since the type is inferred from the argument.
            IoCContainer.IoC.Register(mediaManager);

            MediaItem item = null;
            IMediaItemDownloader downloader = null;
            string line;
            while ((line = Console.ReadLine()) != null && line != "exit")
            {
                // Splits at the first space only, so the JSON after "download" stays whole.
                var command = line.Split(new[] { ' ' }, 2)[0];
                if (line.StartsWith("{"))
                {
                    var message = JsonConvert.DeserializeObject<MessageBase>(line);
                    if (message.Action == VideoGetInfoHandler.ActionName)
                    {
                        Console.WriteLine(new VideoGetInfoHandler().Handle(message, line));
                    }
                }
                else if (command == "download")
                {
                    item = new MediaItem(JsonConvert.DeserializeObject<MediaItemRequest>(line.Substring(command.Length)));
                    // Items is a plain List exposed through the manager, so additions to it take
                    // ItemsLock.
                    lock (mediaManager.ItemsLock)
                    {
                        mediaManager.Items.Add(item);
                    }
                    // A request with no VideoUrl goes to the yt-dlp downloader; one with a
                    // VideoUrl goes to the M3U8 downloader.
                    downloader = string.IsNullOrEmpty(item.MediaRequest.VideoUrl)
                        ? new fenteVan.YTDLPDownloader.YTDLPDownloader(item)
                        : new MediaItemDownloaderM3U8(item);
                    downloader.Start();
                }
                else if (downloader == null)
                {
                    // Before the first download there is no downloader, so control commands are
                    // ignored.
                    continue;
                }
                else if (command == "status")
                {
                    // Prints one space-separated line; OutputFile prints as empty until it has
                    // been resolved.
                    Console.WriteLine($"{item.ID} {item.Status} {item.Progress} {item.OutputFile}");
                }
                else if (command == "pause")
                {
                    downloader.Pause();
                }
                else if (command == "resume")
                {
                    downloader.Resume(item.MediaRequest.AddonId);
                }
                else if (command == "cancel")
                {
                    downloader.Cancel();
                }
                else if (command == "stop")
                {
                    downloader.Stop();
                }
                else if (command == "reload")
                {
                    downloader.Reload();
                }
            }
        }
    }
}
