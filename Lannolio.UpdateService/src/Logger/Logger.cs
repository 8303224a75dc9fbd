/*
 * Appends tab-separated log lines to a daily file and can also forward each line to an OnLog
 * callback. Every public method ends in Write, which serializes writes with a lock and drops any
 * failure.
 */
using System;
using System.IO;

namespace Lannolio.UpdateService.Logger
{
    public class Logger : ILogger
    {
        private readonly string filename = "";
        private object lockObject = new object();

        /// <summary>
        /// Optional subscriber, called while the lock is held, with a pipe-separated copy of each
        /// line after it is written to the file.
        /// </summary>
        public EventLog OnLog;

        public Logger()
        {
            // Prefix only; Write appends yyyyMMdd and ".log", giving one file per day, e.g.
            // Lannolio.UpdateService.<yyyyMMdd>.log.
            filename = @"c:\Users\Public\AppData\Lannolio\Lannolio.UpdateService.";
        }

        private void Write(string type, string module, string text, string comment = "")
        {

            // Any failure, such as a missing folder or a locked file, is swallowed so logging
            // never throws to the caller, and that line is lost.
            try
            {
                lock (lockObject)
                {
                    var date = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
                    // The fields are time, type, module, text and comment, separated by tabs. For
                    // example, logger.Info("RemoveFiles.Start") writes
                    // "<time>\tInfo\t\tRemoveFiles.Start\t".
                    File.AppendAllText(filename + DateTime.Now.ToString("yyyyMMdd") + ".log", $"{date}\t{type}\t{module}\t{text}\t{comment}\n");

                    if (OnLog != null)
                    {
                        OnLog(date + " | " + module + " | " + text + " | '" + comment + "'");
                    }

                }
            }
            catch { }
        }
        public void Error(string module, string text, string comment = "")
        {
            Write("Error", module, text, comment);
        }

        public void Exception(string module, Exception exception, string comment = "")
        {
            // The stack trace is appended to the comment after a colon, so an empty comment yields
            // ":<trace>".
            Write("Exception", module, exception.Message, comment + ":" + exception.StackTrace);
        }
        public void Info(string module, string text, string comment = "")
        {
            Write("Info", module, text, comment);
        }

        public void Info(string text, string comment = "")
        {
            Info("", text, comment);
        }

        public void Error(string text, string comment = "")
        {
            Error("", text, comment);
        }

        public void Exception(Exception exception, string comment = "")
        {
            Exception("", exception, comment);
        }
    }

    public delegate void EventLog(string sText);
}
