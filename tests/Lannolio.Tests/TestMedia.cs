/*
 * Helpers shared by the test classes for setting up services, making and inspecting media, and
 * serving files locally. Register fills the static container with the services a download needs,
 * using folders under a root the test chooses. Run launches ffmpeg or ffprobe and fails the test
 * on a nonzero exit. MediaServer serves a folder over HTTP on a free loopback port, so downloads
 * run without the network. The assembly attribute turns off parallel runs because tests share
 * these static registrations and the same registry key.
 */
using fenteVan;
using Lannolio.UpdateService.Logger;
using Service.Analytic;
using Service.Configurations;
using Service.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lannolio.Tests
{
    /// <summary>
    /// Registers what the start registers, with folders of the test's own, and makes media with
    /// Debian's ffmpeg.
    /// </summary>
    public static class TestMedia
    {
        public static DestinationPathConfiguration Register(string root)
        {
            // Both folders sit under the given root, and the caller gets this object back so it
            // can inspect TempDirectory afterwards.
            var paths = new DestinationPathConfiguration { TempDirectory = Path.Combine(root, "tmp"), DownloadDirectory = Path.Combine(root, "downloads") };
            IoCContainer.IoC.Register<ILogger>(new Logger());
            IoCContainer.IoC.Register<IDestinationPathConfiguration>(paths);
            IoCContainer.IoC.Register<IDownloadConfiguration>(new DownloadConfiguration());
            IoCContainer.IoC.Register<IAnalyticClient>(new AnalyticClient());
            IoCContainer.IoC.Register(new MediaManager());
            return paths;
        }

        public static string NewFolder()
        {
            // xUnit makes a new test class instance per test, so the GUID gives each test its own
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "LannolioTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Run(string tool, string arguments)
        {
            // The "-v error" prefix keeps the tools quiet except for errors. Only standard output
            // is redirected, which requires UseShellExecute to be false.
            using (var process = Process.Start(new ProcessStartInfo(tool, "-v error " + arguments) { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child while the test waits on it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>
        /// ffprobe's duration in seconds and height of the first video stream.
        /// </summary>
        public static (double duration, string height) Probe(string file)
        {
            // csv=p=0 prints the bare value, such as "3.000000". It is parsed with the invariant
            // culture so the decimal point reads correctly whatever the current culture is.
            var duration = Run("ffprobe", "-show_entries format=duration -of csv=p=0 \"" + file + "\"");
            // Height stays a string and is compared with text such as "120".
            var height = Run("ffprobe", "-select_streams v:0 -show_entries stream=height -of csv=p=0 \"" + file + "\"");
            return (double.Parse(duration, System.Globalization.CultureInfo.InvariantCulture), height);
        }

        public static void WaitUntil(MediaItem item, params MediaItemStatus[] statuses)
        {
            // Polls every 100 ms for up to 90 seconds.
            var end = DateTime.UtcNow.AddSeconds(90);
            while (Array.IndexOf(statuses, item.Status) < 0 && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
            // Asserting after the loop makes a timeout fail with the last status seen.
            Assert.Contains(item.Status, statuses);
        }
    }

    /// <summary>
    /// Serves a folder's files on 127.0.0.1, each after Delay milliseconds; a missing file is 404.
    /// </summary>
    public sealed class MediaServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public MediaServer(string folder)
        {
            _folder = folder;
            // Binding port 0 lets the OS choose a free port. The listener is stopped again so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serve runs in the background, so the constructor returns as soon as the listener is
            // started.
            Task.Run(Serve);
        }

        public string Url { get; }
        public int Delay { get; set; }

        /// <summary>
        /// Each request is handled on its own task, so one request's Delay does not hold up the
        /// next accept.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose closes the listener, and returning here
                    // ends the loop.
                    return;
                }
                _ = Task.Run(async () =>
                {
                    await Task.Delay(Delay);
                    // The URL path maps onto the folder, so /clip.mp4 becomes folder/clip.mp4.
                    var file = Path.Combine(_folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    // Errors while answering, such as a client that has gone away, are swallowed
                    // inside the request's own task.
                    try
                    {
                        if (File.Exists(file))
                        {
                            var data = File.ReadAllBytes(file);
                            context.Response.ContentLength64 = data.Length;
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else
                        {
                            // A 404 is sent with an empty body when Close runs below.
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync throw, which stops Serve.
            _listener.Close();
        }
    }
}
