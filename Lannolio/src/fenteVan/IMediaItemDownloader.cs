/*
 * The operations on one item's download that Program maps its text commands onto, plus cleanup of
 * files and the start time.
 */
using System;

namespace fenteVan
{
    public interface IMediaItemDownloader
    {
        void Start();
        void Pause();
        void Resume(string addonId);
        void Cancel();
        void Stop(bool saving = false);
        void Reload();
        void RemoveLannolioFiles();
        DateTime GetDownloadStartedDateTime();
    }
}
