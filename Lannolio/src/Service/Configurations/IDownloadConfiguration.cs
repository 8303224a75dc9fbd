namespace Service.Configurations
{
    public interface IDownloadConfiguration
    {
        bool UseMultiThreading { get; }
        int MaxThreads { get; }
        /// <summary>
        /// MB/s, as yt-dlp's -r takes it.
        /// </summary>
        int DownloadSpeedLimit { get; }
    }
}
