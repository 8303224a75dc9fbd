/*
 * The states of a download. MediaItem.IsFailed treats the seven from DownloadingFailed onward as
 * failures, and not Canceled.
 */
namespace fenteVan
{
    public enum MediaItemStatus
    {
        InQueue,
        Downloading,
        Paused,
        Processing,
        Completed,
        Canceled,
        DownloadingFailed,
        ProcessingFailed,
        Error,
        Error403,
        Error404,
        Timeout,
        TooManyRetried
    }
}
