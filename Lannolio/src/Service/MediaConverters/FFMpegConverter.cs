using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Service.MediaConverters
{
    /// <summary>
    /// Turns a downloaded video file and audio file into the output file with ffmpeg.exe, which
    /// lies beside the program.
    /// </summary>
    public class FFMpegConverter
    {
        public event Action OnErrorEvent;
        public event Action OnSuccessEvent;
        /// <summary>
        /// Each line that ffmpeg writes to stderr.
        /// </summary>
        public event Action<string> OnProcessEvent;

        private static readonly string[] AudioFormats = { "mp3", "m4a" };

        private readonly string _audioFile;
        private readonly string _videoFile;
        private Process _process;

        public FFMpegConverter(string audioFile, string videoFile)
        {
            _audioFile = audioFile;
            _videoFile = videoFile;
        }

        /// <summary>
        /// Starts ffmpeg and returns at once; its end raises OnSuccessEvent (exit code 0) or
        /// OnErrorEvent.
        /// </summary>
        public void Process(string format, string outputFile, string startTime, string endTime, string quality, float totalMediaTime, int threads)
        {
            var args = new List<string>();
            foreach (var input in new[] { _videoFile, _audioFile }.Where(File.Exists))
            {
                args.Add("-i " + Quote(input));
            }
            if (!string.IsNullOrEmpty(startTime))
            {
                args.Add("-ss " + startTime);
            }
            if (!string.IsNullOrEmpty(endTime))
            {
                args.Add("-to " + endTime);
            }
            args.Add("-threads " + threads);
            if (AudioFormats.Contains(format))
            {
                args.Add("-vn");
                if (int.TryParse(quality, out var bitRate))
                {
                    args.Add("-b:a " + bitRate + "k");
                }
            }
            args.Add("-y " + Quote(outputFile));

            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"), string.Join(" ", args))
                {
                    // ffmpeg would otherwise read the program's own input.
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    OnProcessEvent?.Invoke(e.Data);
                }
            };
            process.Exited += (sender, e) =>
            {
                // The parameterless wait lets the last stderr lines arrive before the end is told.
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    OnSuccessEvent?.Invoke();
                }
                else
                {
                    OnErrorEvent?.Invoke();
                }
            };

            try
            {
                process.Start();
                _process = process;
                process.BeginErrorReadLine();
            }
            catch (Exception)
            {
                OnErrorEvent?.Invoke();
            }
        }

        /// <summary>
        /// Kills a running ffmpeg; its end is then told as an error.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
